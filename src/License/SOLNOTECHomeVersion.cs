/*
 * Finds the control system firmware version by running the console command ver and parsing its
 * reply, and caches the result for all callers. Both public methods take the lock and call
 * fetchVersion, which does nothing once a version is cached and limits retries while none is.
 */
using System;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
    public static class SOLNOTECHomeVersion
    {
        public static Action<string> onConsole;
        public static Action<string, Exception> onException;

        private static readonly object mLock = new object();
        private static string mVersion = string.Empty;
        private static int mMajor = 0;
        private static int mMinor = 0;
        private static int mAttempts = 0;
        private static int mLastAttempt = 0;

        public static string version()
        {
            onConsole?.Invoke("SOLNOTECHomeVersion.version");
            lock (mLock)
            {
                fetchVersion();
                return mVersion;
            }
        }

        public static bool atLeast(int major, int minor, bool unknown = false)
        {
            onConsole?.Invoke($"SOLNOTECHomeVersion.atLeast {major}, {minor}");
            lock (mLock)
            {
                fetchVersion();
                // Until a version has been parsed, the caller's unknown value is returned.
                // Otherwise, when asking for 2.5, a stored 3.0 or 2.5 gives true and 2.4 gives
                // false.
                if (mVersion == string.Empty) return unknown;
                else return (mMajor > major || mMajor == major && mMinor >= minor);
            }
        }

        private static void fetchVersion()
        {
            if (mVersion != string.Empty) return;

            // The first three attempts run straight away; after that a new attempt is made only
            // once 60000 ms of TickCount have passed since the last one, so a missing version
            // costs at most one command a minute.
            if (mAttempts >= 3 && Environment.TickCount - mLastAttempt < 60000) return;
            mAttempts++;
            mLastAttempt = Environment.TickCount;

            onConsole?.Invoke($"SOLNOTECHomeVersion.version {mAttempts}");

            try
            {
                string lResponse = string.Empty;
                bool lResult = CrestronConsole.SendControlSystemCommand("ver", ref lResponse);

                Match lMatch = locateVersion(lResponse);
                onConsole?.Invoke($"SOLNOTECHomeVersion.version {lResult}, {lMatch.Success}");

                // Without a match nothing is cached, so a later call tries again.
                if (!lMatch.Success) return;

                mMajor = int.Parse(lMatch.Groups[2].Value);
                mMinor = int.Parse(lMatch.Groups[3].Value);
                mVersion = lMatch.Groups[1].Value;
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECHomeVersion.version", e);
            }
        }

        private static Match locateVersion(string response)
        {
            onConsole?.Invoke("SOLNOTECHomeVersion.locateVersion");
            Match oResult = Match.Empty;

            // "Processor" is tried before "Console", and the first match wins. The pattern needs
            // the token, a number in parentheses, then a dash followed by three dot-separated
            // numbers; group 1 is the whole version, groups 2 and 3 its major and minor. The
            // greedy .* takes the last such dash on that line. A null response is
            // searched as empty, and no match returns Match.Empty, whose Success is false.
            foreach (var lToken in new[] { "Processor", "Console" })
            {
                oResult = Regex.Match(response ?? string.Empty, Regex.Escape(lToken) + @"\s*\(\d+\).*-\s*((\d+)\.(\d+)\.\d+)");
                if (oResult.Success) break;
            }

            return oResult;
        }
    }
}
