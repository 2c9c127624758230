using System;
using Microsoft.Win32;

namespace PelnoVo
{
	// Wrapper for Registry functions

	class PelnoVoRegistry
	
	{

        // ENUMS
        // Identifies the Registry Root Keys as an Enum.  Converted "HKEY_" to "HKCR"
        // to avoid underscores in Enum
        public enum PELNOVO_REGKEY 
        {
            /// <summary>
            /// Values start at 1, so default(PELNOVO_REGKEY), which is 0, falls through to
            /// CurrentUser in every switch below.
            /// </summary>
            HKCR = 1,  //HKCR = Hive Key Classes Root
            HKLM = 2,  //HKLM = Hive Key Local Machine
            HKCU = 3   //HKCU = Hive Key Current User
        }


        // ============================================ //
        // ====================READ AND WRITE==========//
		// ============================================ //

        //OVERLOADED READ METHODS
        
        public static string getString(PELNOVO_REGKEY regKey, string a_keyPath, string a_keyName, string a_default) {
            //Overloaded getString Method takes regKey as an Enum
            Microsoft.Win32.RegistryKey regTable = null;
            switch (regKey) {
                case PELNOVO_REGKEY.HKCR:
                    regTable = Microsoft.Win32.Registry.ClassesRoot;
                    break;
                case PELNOVO_REGKEY.HKLM:
                    regTable = Microsoft.Win32.Registry.LocalMachine;
                    break;
                case PELNOVO_REGKEY.HKCU:
                    regTable = Microsoft.Win32.Registry.CurrentUser;
                    break;
                default:
                    regTable = Microsoft.Win32.Registry.CurrentUser;
                    break;
            }
            return getString(regTable, a_keyPath, a_keyName, a_default);
        }

        public static string getString(string a_regKey, string a_keyPath, string a_keyName, string a_default)
        {
            //Overloaded getString Method takes regKey as a string
            Microsoft.Win32.RegistryKey regTable = null;

            // The string match is case-sensitive: "hklm" or any unknown name reads from
            // CurrentUser.
            switch (a_regKey)
            {
                case "HKCR":
                    regTable = Microsoft.Win32.Registry.ClassesRoot;
                    break;
                case "HKLM":
                    regTable = Microsoft.Win32.Registry.LocalMachine;
                    break;
                case "HKCU":
                default:
                    regTable = Microsoft.Win32.Registry.CurrentUser;
                    break;
            }
            return getString(regTable, a_keyPath, a_keyName, a_default);
        }

        //Secondary overload allows for call without default value
        public static string getString(PELNOVO_REGKEY a_regKey, string a_keyPath, string a_keyName)
        {
            return getString(a_regKey, a_keyPath, a_keyName, "");
        }

        //Secondary overload allows for call without default value
        public static string getString(string a_regKey,  string a_keyPath, string a_keyName)
        {
            return getString(a_regKey, a_keyPath, a_keyName, "");
        }

        // BOOL and INT data types execute the getString method and then convert value
        // to passed datatype

        public static Boolean getBool(string a_regKey, string a_keyPath, string a_keyName, Boolean a_default)
        {
            string s = getString(a_regKey, a_keyPath, a_keyName, a_default.ToString());
            // Numeric text maps nonzero to true; any other text goes to Convert.ToBoolean, which
            // accepts only "True" or "False" in any case and throws FormatException on anything
            // else. A missing value returns the default through its "True"/"False" text.
            return int.TryParse(s, out int n) ? n != 0 : Convert.ToBoolean(s);    // a DWORD flag reads as 1 or 0
        }

        public static long getLong(string a_regKey, string a_keyPath, string a_keyName, long a_default)
        {
            string s = getString(a_regKey, a_keyPath, a_keyName, a_default.ToString());
            // Throws FormatException for non-numeric text, including the "True"/"False" text that
            // setBool writes.
            return Convert.ToInt64(s);
        }

        //PRIVATE method for getString - allows Reg Keys to be passed by HKEY_ type
        private static string getString(Microsoft.Win32.RegistryKey lx_regKey, string a_keyPath, string a_keyName, string a_default)
        {
            Microsoft.Win32.RegistryKey rkey = null;
            string value = null;
            
            // Opened read-only; a missing key returns the default without creating the key.
            rkey = lx_regKey.OpenSubKey(a_keyPath, false);

            if (rkey == null) {return a_default;}

            // A missing value name gives null and therefore the default.
            object tmp_value = rkey.GetValue(a_keyName);
            
            if (tmp_value == null)
            {
                rkey.Close();
                return a_default;
            }

            // REG_DWORD values become decimal text; multi-string and binary values give their type
            // name rather than their contents.
            value = tmp_value.ToString();
            
            rkey.Close();
            return value;
        }


        //OVERLOADED write methods.

        public static Boolean setString(PELNOVO_REGKEY a_regKey, string a_keyPath, string a_keyName, object a_keyValue)
        {
            Microsoft.Win32.RegistryKey regTable = null;

            switch (a_regKey)
            {
                case PELNOVO_REGKEY.HKCR:
                    regTable = Microsoft.Win32.Registry.ClassesRoot;
                    break;
                case PELNOVO_REGKEY.HKLM:
                    regTable = Microsoft.Win32.Registry.LocalMachine;
                    break;
                case PELNOVO_REGKEY.HKCU:
                    regTable = Microsoft.Win32.Registry.CurrentUser;
                    break;
                default:
                    regTable = Microsoft.Win32.Registry.CurrentUser;
                    break;
            }

            return setString(regTable, a_keyPath, a_keyName, a_keyValue);
        


        }

        public static Boolean setString(string a_regKey, string a_keyPath, string a_keyName, object a_keyValue)
        {
            Microsoft.Win32.RegistryKey regTable = null;

            switch (a_regKey)
            {
                case "HKCR":
                    regTable = Microsoft.Win32.Registry.ClassesRoot;
                    break;
                case "HKLM":
                    regTable = Microsoft.Win32.Registry.LocalMachine;
                    break;
                case "HKCU":
                default:
                    regTable = Microsoft.Win32.Registry.CurrentUser;
                    break;
            }
            return setString(regTable, a_keyPath, a_keyName, a_keyValue);
        }

        //Overload for Boolean Datatype
        public static Boolean setBool(string a_regKey, string a_keyPath, string a_keyName, object a_keyValue)
        {
            return setString(a_regKey, a_keyPath, a_keyName, a_keyValue);
        }

        //Overload for Int Datatype
        public static Boolean setLong(string a_regKey, string a_keyPath, string a_keyName, object a_keyValue)
        {
            return setString(a_regKey, a_keyPath, a_keyName, a_keyValue);
        }

        //Private Method for setString - allow registry keys to be passed as Regty key types
        private static Boolean setString(Microsoft.Win32.RegistryKey lx_regKey, string a_keyPath, string a_keyName, object a_keyValue)
        {
            // The key is opened writable and created when missing; exceptions from opening or
            // creating it are not caught here.
            Microsoft.Win32.RegistryKey rkey = lx_regKey.OpenSubKey(a_keyPath, true);
            // If key doesn't exist
            if (rkey == null)
            {
                rkey = lx_regKey.CreateSubKey(a_keyPath);
            }

            // If Key doesn't exist and couldn't be created
            if (rkey == null) { return false; }

            //Try to set the value under reg key and return a Boolean on sucess or failure
            try
            {
                // Every value is stored as REG_SZ text, e.g. true is stored as "True". A null
                // a_keyValue throws inside the try and returns false.
                rkey.SetValue(a_keyName, a_keyValue.ToString());
                rkey.Close();
                return true;

            }
            catch
            {
                rkey.Close();
                return false;
            }
        }

        // Overloaded getDWORD functions
        // PELNOVO_REGKEY overload allows you to pass in an enum
        // string overload allows you to pass a string
        public static ulong getDWORD(PELNOVO_REGKEY regKey, string a_keyPath, string a_keyName, long a_default)
        {
            // The 64-bit value is truncated to 32 bits without a check: -1 becomes 4294967295 and
            // 4294967296 becomes 0, so the result always lies between 0 and uint.MaxValue.
            return (uint)Convert.ToInt64(getString(regKey, a_keyPath, a_keyName, a_default.ToString()));
        }

        public static ulong getDWORD(string regKey, string a_keyPath, string a_keyName, long a_default)
        {
            return (uint)Convert.ToInt64(getString(regKey, a_keyPath, a_keyName, a_default.ToString()));
        }

        public static ulong getDWORD(PELNOVO_REGKEY regKey, string a_keyPath, string a_keyName)
        {
            // A missing value reads as 0.
            return (uint)Convert.ToInt64(getString(regKey, a_keyPath, a_keyName, "0"));
        }

        public static ulong getDWORD(string regKey, string a_keyPath, string a_keyName)
        {
            return (uint)Convert.ToInt64(getString(regKey, a_keyPath, a_keyName, "0"));
        }


    }
}
