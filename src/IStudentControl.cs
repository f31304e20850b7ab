/*
 * Lists the client-side operations CallbackImpl forwards every callback to, plus Connected and
 * Disconnected, which Client raises locally. Implementations receive calls on WCF worker threads,
 * possibly several at once, so they must handle concurrency. GetThumbnail's defaults give 96 by 60
 * to callers that omit the size.
 */
using System.Collections.Generic;
using System.Drawing;

namespace CommunicationPlatform
{
    public interface IStudentControl
    {
        void Connected();
        void Disconnected();
        void SetMediaLibrary(string url);
        void OpenMediaFile(string url);
        void Play();
        void Pause();
        void Stop();
        void Seek(double ms);
        void ClearMedia();
        void SetID(int id);
        int GetID();
        long GetUniqueID();
        void ResetID();
        string GetName();
        void SetName(string name);
        void SetSession(int id);
        int GetSession();
        void LockPlaybackControls(bool toLock);
        void StartScreenReceiving(string ip, string senderip, int mode, Dictionary<short, string> properties);
        void StartScreenSending(string ip, Dictionary<short, string> properties);
        void StopScreenSending(string ip);
        void StopScreenReceiving();
        void LockUnlockPC(bool yes);
        Bitmap GetThumbnail(int x = 96, int y = 60);
        void SendMessage(string msg, bool instant);
        void LaunchFile(string filename, string filepath);
    }
}
