using System.Collections.Generic;

namespace CsUtility_ns {
    /**    
    @@@@ purpose:
         Launchh Args Manager.
    */
    static public class LaunchhArgs { 
        /// <summary>
        /// Shared by every call; it is never cleared, so a second ParseArgs with an already stored
        /// name replaces its value.
        /// </summary>
        static private Dictionary<string,string> sm_argDict = new Dictionary<string, string>();

        static public bool ParseArgs(string[] args, bool isPrintParams) {
            if (args==null || args.Length == 0) {
                ConsoleLog.Log("no args");
                return false;
            }
            
            // An odd count is rejected before anything is stored, so no partial set of pairs is
            // kept.
            if ( args.Length %2 != 0) {
                ConsoleLog.LogWarning("args.Length % 2 != 0");
                return false;
            }

            if (isPrintParams) {
                ConsoleLog.Log("launch param:");
            }

            for (int i = 0; i < args.Length; i += 2) {                
                // A repeated name, such as "-p 1 -p 2", keeps the last value.
                sm_argDict[args[i]] = args[i+1];
                if (isPrintParams) {
                    ConsoleLog.Log("    "+args[i]+" "+args[i+1]);
                }
            }

            return true;
        }

        static public bool ArgIsExist(string arg) {
            return sm_argDict.ContainsKey(arg);
        }

        /// <summary>
        /// Returns "" both for a missing name and for a stored empty value, so callers can't tell
        /// them apart.
        /// </summary>
        static public string GetArgByName(string name) {
            if (string.IsNullOrEmpty(name)) {
                ConsoleLog.LogWarning("name is null or empty");
                return "";
            }
            if (!sm_argDict.ContainsKey(name)) {
                ConsoleLog.Log("no arg with name: "+name);
                return "";
            }
            return sm_argDict[name];
        }

        /// <summary>
        /// For pairs {"-a":"1","-b":"2"} this yields " -a 1 -b 2 ", with a leading and a trailing
        /// space.
        /// </summary>
        static public string GetCombineParamStr() {
            string str = " ";
            foreach(var kv in sm_argDict) {
                str += kv.Key+" "+kv.Value+" ";
            }
            return str;
        }
    }
}
