/*
 * Holds scripts in a process-wide concurrent dictionary under random 120-character ids from
 * Tools.RandomString. SetScript stores a script with its UTC time and returns the id. GetScript
 * removes the entry and returns its script, so each id can be read only once, and then purges
 * entries older than 30 seconds.
 */
using System;
using System.Collections.Concurrent;
using HydraShared;

namespace Portal.Models
{
    public class ScriptSocket
    {
        public DateTime TimeStamp { get; set; }
        public string Script { get; set; }
    }


    public static class ScriptSockets
    {
        static ConcurrentDictionary<string, ScriptSocket> scripts = new ConcurrentDictionary<string, ScriptSocket>();

        public static string GetScript(string identifier)
        {
            var socket = new ScriptSocket();
            // The out value replaces the ScriptSocket created above; a missing id leaves socket
            // null, so GetScript returns null.
            scripts.TryRemove(identifier, out socket);

            var script = socket?.Script;

            CleanUp();
            return script;
        }

        public static string SetScript(string script)
        {
            var id = Tools.RandomString(120);

            scripts.TryAdd(id, new ScriptSocket()
            {
                TimeStamp = DateTime.UtcNow,
                Script = script
            });

            return id;
        }

        private static void CleanUp()
        {
            try
            {
                foreach (var entry in scripts)
                {
                    // Stale entries are purged only when GetScript runs: an entry stored at second
                    // 0 is removed by any lookup at second 31 or later.
                    if (entry.Value.TimeStamp < DateTime.UtcNow.AddSeconds(-30))
                    {
                        scripts.TryRemove(entry.Key, out _);
                    }
                }
            }
            catch (Exception)
            { }
        }
    }
}
