/*
 * Runs one timed stack-sampling session at a time on its own background thread, using two native
 * functions that DllWrapper resolves by name. StartProfile reads profileId, duration and interval
 * from the args and starts DoWork. Every interval milliseconds, DoWork calls ThreadProfile, then
 * GetProfileResult, whose callback collects text chunks in profileList, and then Update, which
 * splits those chunks into records for ProfileResult. When the duration is over, the result is
 * posted as a command reply or, with no command id, passed to ProfileResult.Learning. A running
 * session with a nonzero profileId refuses new requests, while a profileId-0 session is stopped
 * and replaced.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using JalveRel.IO.Data;
using JalveRel.Tool;

namespace JalveRel.IO
{
    public class ProfileService : IService
    {
        private delegate void ThreadProfile();
        /// <summary>
        /// Resolved once when the class is initialized and shared by all instances.
        /// </summary>
        private static ThreadProfile threadProfile = (ThreadProfile)DllWrapper.GetFunctionAddress("ThreadProfile", typeof(ThreadProfile));

        private delegate void ProfileCallback(int seq, string detail);
        private delegate void GetProfileResult(ProfileCallback callback);
        private static GetProfileResult getProfileResult = (GetProfileResult)DllWrapper.GetFunctionAddress("GetProfileResult", typeof(GetProfileResult));

        private volatile bool _shouldStop = false;
        private Thread workerThread = null;

        /// <summary>
        /// True from StartProfile until the finally block in DoWork clears it.
        /// </summary>
        private bool _profiling = false;

        private List<string> profileList;
        private ProfileResult profileResult;

        private Tool.JsonRequest _profileRequest;
        private string _profileSession;

        private int _profileInterval;
        private int _profileDuration;
        private long _profileId;
        private string _commandId;

        public ProfileService()
        {
        }

        /// <summary>
        /// Returns false when a session with a nonzero id is running, or when args is not a
        /// dictionary holding profileId, duration and interval. Each value is parsed from its text,
        /// so both numbers and numeric strings work. A running profileId-0 session is stopped and
        /// joined before the new one starts.
        /// </summary>
        public bool StartProfile(Tool.JsonRequest request, string session, string commandId, object args)
        {
            try
            {
                if (_profiling)
                {
                    if (_profileId != 0)
                    {
                        return false;
                    }
                    NotifyStop();
                    WaitStop();
                }
                IDictionary<string, object> dictArgs = args as IDictionary<string, object>;
                object value;
                if (!dictArgs.TryGetValue("profileId", out value))
                {
                    throw new Exception("profileId not exists in args");
                }
                _profileId = long.Parse(value.ToString());
                if (!dictArgs.TryGetValue("duration", out value))
                {
                    throw new Exception("duration not exists in args");
                }
                _profileDuration = int.Parse(value.ToString());
                if (!dictArgs.TryGetValue("interval", out value))
                {
                    throw new Exception("interval not exists in args");
                }
                _profileInterval = int.Parse(value.ToString());
            }
            catch (Exception e)
            {
                Notify.Error(e.ToString());
                return false;
            }
            _profiling = true;
            _shouldStop = false;
            _commandId = commandId;
            _profileRequest = request;
            _profileSession = session;
            // A new thread is made for each session, and the loop below spins until it reports
            // that it is alive.
            workerThread = new Thread(DoWork);
            workerThread.IsBackground = true;
            workerThread.Name = "Agent Profile";
            workerThread.Start();
            //wait for starting
            do
            {
            }
            while (!workerThread.IsAlive);
            return true;
        }

        public void NotifyStop()
        {
            // Only sets the flag. DoWork sees it after its current sleep, so stopping can take up
            // to one interval.
            _shouldStop = true;
        }

        public void WaitStop()
        {
            if (workerThread != null)
            {
                workerThread.Join();
            }
        }

        private void DoWork()
        {
            _profiling = true;
            Notify.Info(string.Format("Profile thread start, duration {0} s", _profileDuration));
            try
            {
                profileList = new List<string>();
                profileResult = new ProfileResult();
                profileResult.beginTime = Time.TotalMilliseconds;
                profileResult.profileId = _profileId;
                while (!_shouldStop)
                {
                    profileResult.endTime = Time.TotalMilliseconds;
                    // Elapsed milliseconds are divided down to whole seconds and must exceed the
                    // duration: with 60 s the loop ends at 61000 ms elapsed, not at 60000.
                    if ((profileResult.endTime - profileResult.beginTime) / 1000 > _profileDuration)
                    {
                        break;
                    }

                    int wasteTime = 0;
                    Stopwatch sw = Stopwatch.StartNew();
                    try
                    {
                        // Counted before the native calls, so failed samples are counted too.
                        ++profileResult.sampleCount;
                        threadProfile.Invoke();
                        // GetProfileResult reports through Callback, which fills profileList;
                        // Update then consumes that list.
                        getProfileResult.Invoke(Callback);
                        Update();
                    }
                    catch (Exception e)
                    {
                        Notify.Error(string.Format("Profile call native:{0}", e.ToString()));
                    }
                    finally
                    {
                        sw.Stop();
                        wasteTime = (int)sw.ElapsedMilliseconds % _profileInterval;
                    }
                    // Subtracting the sample's own time keeps a steady pace: with an interval of
                    // 1000 and a 300 ms sample, the thread sleeps 700 ms.
                    Thread.Sleep(_profileInterval - wasteTime);
                }
                if (!string.IsNullOrEmpty(_commandId))
                {
                    StringBuilder sb = new StringBuilder(65536);
                    sb.Append("{\"id\":\"").Append(_commandId).Append("\",\"result\":");
                    profileResult.ToJson(sb);
                    sb.Append('}');
                    // The reply is posted with the stored session text as the query.
                    _profileRequest.Post("uploadAgentCommands", _profileSession, sb.ToString());
                }
                else
                {
                    profileResult.Learning();
                }
            }
            catch (Exception e)
            {
                Notify.Error("Profile DoWork:" + e.ToString());
            }
            finally
            {
                // State is reset whether the session finished or failed, which lets a later
                // StartProfile run without stopping anything.
                _profiling = false;
                profileList = null;
                profileResult = null;
                _profileRequest = null;
                Notify.Info("Profile thread terminated.");
            }
        }

        private void Callback(int seq, string detail)
        {
            // Empty chunks are dropped, and so are chunks that arrive when no session is
            // collecting.
            if (detail != null && detail.Length > 0 && profileList != null)
            {
                profileList.Add(detail);
            }
        }

        /// <summary>
        /// Each chunk holds records that each end with two newline characters, and text after the
        /// last such separator is dropped. For example, records a, b and c with no separator after
        /// c yield only a and b. The list is then cleared, so each chunk is processed once.
        /// </summary>
        private void Update()
        {
            if (profileList == null)
            {
                return;
            }
            foreach (string item in profileList)
            {
                int offset = 0;
                int index = 0;
                while (offset < item.Length)
                {
                    index = item.IndexOf("\n\n", offset);
                    if (index == -1)
                    {
                        break;
                    }
                    profileResult.Update(item.Substring(offset, index - offset));
                    offset = index + 2;
                }
            }
            profileList.Clear();
        }
    }
}
