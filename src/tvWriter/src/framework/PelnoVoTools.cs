/*
 * Static helpers for a text-driven tool: ${name} expansion from a PelnoVoPropertyBag, mapping file
 * names between a local and a remote base folder, 25-frames-per-second timecode and file-time date
 * strings, path splitting, command-line tokenizing and directory copying. The only shared state is
 * the date format constant, and parseTemplate is the only caller of getVarSubArg. The two line
 * parsers hand back the unconsumed text, through the ref argument or the return value, so a caller
 * can repeat them until the line is empty.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Management;

namespace PelnoVo
{
    class PelnoVoTools
    {
        /// <summary>
        /// Receives the template from a '$' onward. It returns 0 with an empty name unless '{'
        /// follows the '$' and a '}' comes later. Otherwise it returns the index of the first '}'
        /// and sets a_variable to the text between. Example: "${clip}x" gives "clip" and 6.
        /// </summary>
        static int getVarSubArg(string a_target, ref string a_variable )
        {
            int len=0;
            // follow closing curly bracket ({})
            if( a_target.Length < 2 || a_target[1] != '{' )
            {
                a_variable = "";
                return 0;
            }
            len = a_target.IndexOf('}');
            if( len == -1 )
            {
                a_variable = "";
                return 0;
            }
            a_variable = a_target.Substring(2, len - 2);
            return len;
        }

        public static string parseTemplate(string a_template, PelnoVoPropertyBag a_bag)
        {
            string template = a_template;
            string res = "";
            string value="";
            string variable="";
            bool escaped=false;
            bool addChar = true;

            int size = template.Length;
            // value holds what the current character contributes, and addChar decides whether it
            // is appended to res.
            for (int i = 0; i < size; i++)
            {
                value = template[i].ToString();
                switch (template[i])
                {
                    case '$':
                        if (escaped)
                        {
                            escaped = false;
                            addChar = true;
                        }
                        else
                        {
                            int len;
                            addChar = false;
                            len = getVarSubArg(template.Substring(i,size-i), ref variable);
                            if (len == 0) // no variable after the dollar sign
                                            addChar = true;
                            else if( variable == "" ) // we are escaping this dollar
                                value = "";
                            else
                            {
                                // Unknown names expand to the empty string. A lone '$' is copied
                                // as it stands, and "${}" takes the branch above and emits
                                // nothing.
                                value = a_bag.query(variable,"");
                                addChar = true;
                            }
                            // Jumps to the closing '}', and the loop's i++ then passes it.
                            // Example: for "a${x}b" with x=1, len is 3 at i=1, i becomes 4, and
                            // the next step reads 'b', giving "a1b".
                            i += len;
                        }
                        break;
                    case '\\':
                        // The back-slash is dropped only when a '$' follows, and that '$' is then
                        // copied literally, so "\${x}" yields "${x}". Any other back-slash is
                        // copied.
                        escaped = i + 1 < size && template[i + 1] == '$'; // a back-slash escapes a following dollar
                        addChar = !escaped;
                        break;
                    default:
                        if ( escaped )
                        {
                            value = "\\" + template[i]; // keep the back-slash and the escaped character
                        }
                        escaped = false;
                        addChar = true;
                        break;
                }
                if (addChar == true)
                {
                    res += value;
                }
            }
            return res;
        }

        public static string local2remoteFileName(string localBasePath, string remoteBasePath, string filename)
        {
            // The prefix is compared with ordinal equality and no separator check. With local base
            // "L:\clips" and remote base "R:\clips", "L:\clips\a.mov" maps to "R:\clips\a.mov",
            // and "L:\clips2\a" maps too. A name equal to the base, or an empty remote base,
            // leaves the name unchanged.
            int sizeBase = localBasePath.Length;
            if (filename.Length > sizeBase &&
                remoteBasePath != "" &&
                filename.Substring(0, sizeBase) == localBasePath)
            {
                string relativePath = filename.Substring(sizeBase);
                return (remoteBasePath + relativePath);
            }
            return filename;
        }

        public static string remote2localFileName(string localBasePath, string remoteBasePath, string filename)
        {
            // This mirrors the local-to-remote mapping; an empty remote base again disables it.
            int sizeBase = remoteBasePath.Length;
            if (filename.Length > sizeBase &&
                remoteBasePath != "" &&
                filename.Substring(0, sizeBase) == remoteBasePath)
            {
                return (localBasePath + filename.Substring(sizeBase));
            }
            return filename;
        }

        public static bool LoadListFromDirectory(string a_path, string a_filter,object a_list)
        {
            DirectoryInfo path = new DirectoryInfo(a_path);
            // The cast throws InvalidCastException unless a_list is a ListBox, even when the
            // directory is missing. Matching names are appended to the items already in the box.
            ListBox box = (ListBox)a_list;
            if (path.Exists == false)
            {
                return false;
            }
            FileInfo[] files = path.GetFiles(a_filter);
            foreach (FileInfo file in files)
            {
                box.Items.Add(file.Name);
            }
            return true;
        }
        public static string tc2string(double tc)
        {
            // Truncates each part. Example: 3725.5 gives h=1, m=2, s=5 and f=0.5*25=12.5, cut to
            // 12, so "01:02:05:12". Hours above 99 print with more digits.
            int h = (int)(tc/3600);
            tc -= h*3600;
            int m = (int)(tc/60);
            tc -= m*60;
            int s = (int)(tc);
            int f = (int)( (tc-s)*25) ;
            string res;
            res = h.ToString("00")+":"+
                m.ToString("00")+":"+
                s.ToString("00")+":"+
                f.ToString("00");
            return res;
        }


        public static double string2tc(string stc)
        {
            /* parse hours:minutes:seconds:frames string and produce a timecode in seconds */
            string [] varray;
            double res;
            
            varray = stc.Split(':');

            res = 0;
            if (varray.Length < 4) // corruption tolerant: if invalid time is returned return 0
            {
                return 0;
            }

            // Fields past the fourth are ignored, and a non-numeric field throws. Example:
            // "01:02:05:12" gives 3600+120+5+12/25 = 3725.48, so a round trip through tc2string
            // can lose less than a frame.
            int h = Convert.ToInt32(varray[0]);
            res += h*3600;
            int m = Convert.ToInt32(varray[1]);
            res += m*60;
            int s = Convert.ToInt32(varray[2]);
            res += s;
            int f = Convert.ToInt32(varray[3]);
            res += f/25.0;
            return res;
        }
        
        /// <summary>
        /// '/' and ':' in a custom format are the current culture's separators. Both sides use the
        /// current culture, so strings round-trip on one machine, though ticks below a millisecond
        /// are lost.
        /// </summary>
        const string c_dateFormat = "dd/MM/yyyy HH:mm:ss.fff"; // date2str writes it, str2date reads it

        public static string date2str(long aDateTime)
        {
            // The long is a Windows file time, counted in 100-nanosecond intervals since 1601 UTC;
            // FromFileTime turns it into local time before formatting.
            DateTime cr = DateTime.FromFileTime(aDateTime);
            return (cr.ToString(c_dateFormat));
        }

        public static long str2date(string aDateAsString)
        {
            DateTime cr;
            // Any other layout falls back to DateTime.Parse, which throws FormatException if that
            // fails too.
            if (!DateTime.TryParseExact(aDateAsString, c_dateFormat, null, System.Globalization.DateTimeStyles.None, out cr))
                cr = DateTime.Parse(aDateAsString);
            return (cr.ToFileTime());
        }

        public static string basename(string pathname)
        {
            if (pathname == null)
            {
                return "";
            }
            if (pathname == "")
            {
                return "";
            }
            // Uses whichever of '\' and '/' comes last, so "a/b\c.txt" gives "c.txt". A trailing
            // separator gives "".
            int i = pathname.LastIndexOf('\\');
            if (i == -1)
            {
                i = pathname.LastIndexOf('/');
            }
            else if (pathname.LastIndexOf('/') > i)
            {
                i = pathname.LastIndexOf('/');
            }
            if (i == -1)
            {
                return pathname;
            }
            return pathname.Substring(i + 1);
        }
        
        /// <summary>
        /// Returns the last component with its parent directory, searching for the last separator
        /// at both levels as basename does.
        /// </summary>
        public static string basenameWithLastPath(string pathname)
        {
            if (pathname == null)
            {
                return "";
            }
            if (pathname == "")
            {
                return "";
            }
            int i = pathname.LastIndexOf('\\');
            if (i == -1)
            {
                i = pathname.LastIndexOf('/');
            }
            else if (pathname.LastIndexOf('/') > i)
            {
                i = pathname.LastIndexOf('/');
            }
            if (i == -1)
            {
                return pathname;
            }
            string lastpart = pathname.Substring(i + 1);
            // firstpart stops one character short of the separator. Example: "C:\show\clip\a.mov"
            // has its last '\' at 12, and firstpart "C:\show\cli" has its last at 7, giving
            // "clip\a.mov". For "clip\a.mov", firstpart has no separator, so only "a.mov" is
            // returned.
            string firstpart = i>0 ? pathname.Substring(0, i - 1) : "";
            i = firstpart.LastIndexOf('\\');
            if (i == -1)
            {
                i = firstpart.LastIndexOf('/');
            }
            else if (firstpart.LastIndexOf('/') > i)
            {
                i = firstpart.LastIndexOf('/');
            }
            if (i == -1)
            {
                return lastpart;
            }
            else return pathname.Substring(i + 1);
        }
        
        public static string dirname(string pathname)
        {
            // GetDirectoryName's result is passed through, including null for a root such as
            // "C:\"; a result of exactly two back-slashes becomes one.
            if (pathname == "")
            {
                return "";
            }
            string pathOnly = System.IO.Path.GetDirectoryName(pathname);
            if (pathOnly == "\\\\") // come on; this is silly!
            {
               return @"\";
            }
            else // at least we are consistent
            {
                return pathOnly;
            }
        }

        // the reference to a_src string will be modified after call ... result is returned as return value
        public static string f_getarg1(ref string a_src, bool preserveOriginal)
        {
            // off is where the word starts, p2 is its length, and p1 is the separator after it. By
            // default these come from the first space, so "play clip1 now" returns "play" and
            // leaves "clip1 now". A leading space gives "".
            int p1 = 0, p2 = 0, off=0, p3 = 0, p4=0;
            string res;
            string src = a_src;
            int size = src.Length;
            
            if (size == 0)
            {
                return "";
            }
            off = 0;
            p1 = src.IndexOf(' ');
            p2 = p1;
            p3 = src.IndexOf('"');
            // Quotes count only when one comes before the first space. With no space at all, the
            // whole string, quotes included, is the word.
            if (p1 > p3 && p3 != -1) // try to match "embraced strings"
            {
                // A leading quoted phrase comes back without its quotes, and the rest starts right
                // after the closing quote: ["my clip" now] returns [my clip] and leaves [ now].
                // With no closing quote, p1 is -1 and the whole string is returned.
                if (p3 == 0) // embraced string at the beginning
                {
                    off = 1;
                    p1 = src.IndexOf('"', 1);
                    p2 = p1-1;
                } else
                {
                    // If a quote opened inside the first word closes past the first space, the
                    // word runs to the next space after it and keeps its quotes: [name="a b" x]
                    // returns [name="a b"] and leaves [x]. An unclosed quote makes the whole
                    // string the word, and a quote closed before the first space changes nothing.
                    p4 = src.IndexOf('"', p3 + 1);
                    if (p4 == -1) // embrance is beining but not ending
                    {
                        p1 = -1;
                    } else if (p4 > p1) // take embraced phrase
                    {
                        p1 = src.IndexOf(' ', p4);
                        if (p1 != -1)
                        {
                            p2 = p1;
                        }
                        else
                        {
                            p2 = size;
                        }
                    }
                }
            }

            if (p1 >= 0)
            {
                res = src.Substring(off, p2);
                src = src.Substring(p1 + 1, size - (p1 + 1));                               
                // The caller's string is replaced by the rest only when preserveOriginal is false;
                // the by-value overload only peeks, while the by-ref overload consumes.
                if (!preserveOriginal)
                {
                    a_src = src;
                }
                return res;

            }
            else
            {
                res = src;
                src = "";
                if (!preserveOriginal)
                {
                    a_src = src;
                }
                return res;
            }
        }

        public static string f_getarg1(string src)
        {
            return f_getarg1(ref src, true);
        }

        public static string f_getarg1(ref string src)
        {
            return f_getarg1(ref src, false);
        }

        /// <summary>
        /// Takes one attribute=value, a quoted value or a bare word off the front of the line, then
        /// returns what follows with leading spaces and tabs removed. Example: [name="my clip"
        /// dur=5] sets [name] and [my clip] and returns [dur=5].
        /// </summary>
        public static string f_pop_atrval(string line_buffer, ref string attribute, ref string value)
        {
            string stage;
            // pa and pb are 1-based positions, with 0 meaning not found. pa ends as the first
            // space, or as the first tab when both exist and the tab comes earlier.
            int pa = line_buffer.IndexOf(' ') + 1;
            int pb = line_buffer.IndexOf('\t') + 1;
            /* we take the smallest or the only existent */
            if ((pb < pa) && (pb > 0))
            {
                pa = pb;
            }
            int pc = line_buffer.IndexOf('=') + 1;
            // The pair form applies when an '=' exists and comes before that whitespace, or when
            // pa is 0.
            if ((((pc < pa) && (pa > 0) && (pc > 0)) || (pa == 0)) && (pc > 0))
            {
                attribute = line_buffer.Substring(0, (pc - 1));
                value = line_buffer.Substring(pc,(line_buffer.Length - pc));
                if (value != "" && ((value.Substring(0, 1) == "\"") || (value.Substring(0, 1) == "'")))
                {
                    pa = 0;
                    if (value.Substring(0, 1) == "'")
                    {
                        value = value.Substring(1, value.Length - 1);
                        pa = value.IndexOf("'") + 1;
                    }
                    else
                    {
                        value = value.Substring(1, value.Length - 1);
                        pa = value.IndexOf("\"") + 1;
                    }
                    // With no closing quote, value keeps everything after the opening quote,
                    // spaces included, and nothing is left over.
                    if (pa == 0)
                    {
                        stage = "";
                    }
                    else
                    {
                        stage = value.Substring(pa, (value.Length - pa));
                        if (pa == 1)
                        {
                            value = "";
                        }
                        else
                        {
                            value = value.Substring(0, (pa - 1));
                        }
                        if (stage != "")
                        {
                            while ((stage.Substring(0, 1) == " ") || (stage.Substring(0, 1) == "\t"))
                            {
                                if (stage.Length > 1)
                                {
                                    stage = stage.Substring(1, stage.Length - 1);
                                }
                                else
                                {
                                    stage = "";
                                    break;
                                }
                            }
                        }
                    }
                    return stage;
                }
                else
                {
                    pa = value.IndexOf(" ") + 1;
                    pb = value.IndexOf("\t") + 1;
                    /* we take the smallest or the only existent */
                    if ((pb < pa) && (pb > 0))
                    {
                        pa = pb;
                    }
                    if (pa == 0)
                    {
                        stage = "";
                    }
                    else
                    {
                        stage = value.Substring(pa, (value.Length - pa));
                        value = value.Substring(0, (pa - 1));
                        while (stage != "" && ((stage.Substring(0, 1) == " ") || (stage.Substring(0, 1) == "\t")))
                        {
                            if (stage.Length > 1)
                            {
                                stage = stage.Substring(1, stage.Length - 1);
                            }
                            else
                            {
                                stage = "";
                                break;
                            }
                        }
                    }
                    return stage;
                }
            }
            else
            {
                // When the first token has no '=', attribute is emptied and the token becomes
                // value. A line with no whitespace goes whole to value, and an empty line leaves
                // both value and the result as "".
                attribute = "";
                if (pa > 0)
                {
                    value = line_buffer.Substring(0, (pa - 1));
                    stage = line_buffer.Substring(pa,(line_buffer.Length - pa));
                    while (stage != "" && ((stage.Substring(0, 1) == " ") || (stage.Substring(0, 1) == "\t")))
                    {
                        if (stage.Length > 1)
                        {
                            stage = stage.Substring(1, stage.Length - 1);
                        }
                        else
                        {
                            stage = "";
                            break;
                        }
                    }
                }
                else
                {
                    value = line_buffer;
                    stage = "";
                }
                return stage;
            }
        }


        public static bool DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            return DirectoryCopyEx(sourceDirName, destDirName, copySubDirs, false);
        }
        
        /// <summary>
        /// Returns false only when the source is missing. Each failed file copy is skipped,
        /// including an existing target when overWriteExisting is false, and recursive results are
        /// ignored, so true does not mean every file was copied.
        /// </summary>
        public static bool DirectoryCopyEx(string sourceDirName, string destDirName, bool copySubDirs, bool overWriteExisting)
        {

            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            if (!dir.Exists)
            {
                return false;
            }

            // Get the subdirectories for the specified directory.
            DirectoryInfo[] dirs = dir.GetDirectories();

            // If the destination directory doesn't exist, create it.       
            if (!Directory.Exists(destDirName))
            {
                // The subdirectory list was read before this point, so a destination created
                // inside the source is not in dirs and is not copied into itself at this level.
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                try
                {
                    file.CopyTo(temppath, overWriteExisting);
                }
                catch
                {
                    // do nothing we are ignoring busy slides
                }
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopyEx(subdir.FullName, temppath, copySubDirs, overWriteExisting);
                }
            }
            return true;
        }
    }
}
