/*
 * xUnit tests pin down the PelnoVo helpers: template filling from a property bag, timecode and
 * date strings, path splitting, mapping file names between local and remote bases, splitting reply
 * strings into tokens, folder listing and copying, the bag's size limit and case-blind lookup,
 * registry values under the current user, key forwarding on a panel, and a ping probe. The
 * file-system tests write into a fresh temporary folder from WithTempDirectory. The registry tests
 * share one key, which Dispose deletes after each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using PelnoVo;
using Xunit;

namespace PelnoVo.Tests
{
    /// <summary>
    /// m_dir comes from the base class and is a new empty folder for every test, so the files
    /// written here never collide.
    /// </summary>
    public class PelnoVoToolsTests : WithTempDirectory
    {

        [Fact]
        public void ParseTemplateTakesNamesFromTheBag()
        {
            PelnoVoPropertyBag bag = new PelnoVoPropertyBag();
            bag.add("Diver", "Smith");
            bag.add("site", "A1");
            // Names match without regard to case, so "${diver}" finds "Diver". An unknown name
            // becomes empty. "$5" has no brace and is kept, and so are plain backslashes.
            Assert.Equal("Smith at A1, costs $5, C:\\rec\\", PelnoVoTools.parseTemplate("${diver} at ${SITE}${unknown}, costs $5, C:\\rec\\", bag));
            // A backslash before "${" escapes it: the literal "${site}" is kept and the backslash
            // is dropped.
            Assert.Equal("${site} is A1", PelnoVoTools.parseTemplate("\\${site} is ${site}", bag));
        }

        [Fact]
        public void TimecodesConvertBothWays()
        {
            // 3725 s is 1 h 2 min 5 s, and the last field counts frames, so the half second
            // becomes 12.
            Assert.Equal("01:02:05:12", PelnoVoTools.tc2string(3725.5));
            // Going back, 12 frames give 0.48 s, not the 0.5 s of the line above, so each frame
            // counts 0.04 s and the round trip loses the remainder.
            Assert.Equal(3725.48, PelnoVoTools.string2tc("01:02:05:12"), 6);
            // A string without all four fields gives 0 rather than a partial value.
            Assert.Equal(0, PelnoVoTools.string2tc("12:30"));
        }

        [Fact]
        public void DatesConvertBothWays()
        {
            // date2str takes FILETIME ticks and writes day first, then month, with milliseconds.
            Assert.Equal("05/03/2024 14:07:09.123", PelnoVoTools.date2str(new DateTime(2024, 3, 5, 14, 7, 9, 123).ToFileTime()));
            // str2date also accepts a year-first string without milliseconds.
            Assert.Equal(new DateTime(2024, 3, 5, 14, 7, 9).ToFileTime(), PelnoVoTools.str2date("2024-03-05 14:07:09"));
            long late = new DateTime(2024, 3, 25, 14, 7, 9, 123).ToFileTime();
            // Day 25 cannot be a month, so this round trip proves day-first parsing and that the
            // milliseconds survive.
            Assert.Equal(late, PelnoVoTools.str2date(PelnoVoTools.date2str(late)));
        }

        [Fact]
        public void PathPartsOnBothSeparators()
        {
            Assert.Equal("f0001.mpg", PelnoVoTools.basename("C:\\rec\\f0001.mpg"));
            Assert.Equal("f.mpg", PelnoVoTools.basename("/data/rec/f.mpg"));
            // The split happens at the last separator of either kind, even when the two kinds are
            // mixed.
            Assert.Equal("f.mpg", PelnoVoTools.basename("C:\\data/rec\\day/f.mpg"));
            Assert.Equal("f.mpg", PelnoVoTools.basename("f.mpg"));
            // Null gives an empty string, not an exception.
            Assert.Equal("", PelnoVoTools.basename(null));
            Assert.Equal("rec/f.mpg", PelnoVoTools.basenameWithLastPath("/data/rec/f.mpg"));
            Assert.Equal("rec\\f.mpg", PelnoVoTools.basenameWithLastPath("C:\\rec\\f.mpg"));
            // With only one separator, only the name is returned, not the folder before it.
            Assert.Equal("f.mpg", PelnoVoTools.basenameWithLastPath("rec/f.mpg"));
            // dirname drops the trailing separator.
            Assert.Equal("/data/rec", PelnoVoTools.dirname("/data/rec/f.mpg"));
            Assert.Equal("", PelnoVoTools.dirname(""));
        }

        [Fact]
        public void FileNamesMapBetweenLocalAndRemoteBases()
        {
            // The local prefix is swapped for the remote base, and the rest keeps its forward
            // slashes unchanged.
            Assert.Equal("D:\\dvr/day/f.mpg", PelnoVoTools.local2remoteFileName("/srv/video", "D:\\dvr", "/srv/video/day/f.mpg"));
            // A path outside the local base passes through unchanged.
            Assert.Equal("/other/f.mpg", PelnoVoTools.local2remoteFileName("/srv/video", "D:\\dvr", "/other/f.mpg"));
            // An empty remote base turns the mapping off.
            Assert.Equal("/srv/video/day/f.mpg", PelnoVoTools.local2remoteFileName("/srv/video", "", "/srv/video/day/f.mpg"));
            // The reverse mapping also leaves the separators of the tail as they were.
            Assert.Equal("/srv/video\\day\\f.mpg", PelnoVoTools.remote2localFileName("/srv/video", "D:\\dvr", "D:\\dvr\\day\\f.mpg"));
            Assert.Equal("E:\\f.mpg", PelnoVoTools.remote2localFileName("/srv/video", "D:\\dvr", "E:\\f.mpg"));
        }

        [Fact]
        public void RepliesSplitIntoArgumentsAndAttributes()
        {
            string reply = "CINSP: timecode=12.5 filename=C:\\rec\\f0001.mpg";
            // The overload that takes the string by value leaves reply intact, which is why the
            // next call still sees "CINSP:".
            Assert.Equal("CINSP:", PelnoVoTools.f_getarg1(reply));
            // The ref overload returns the first token and also cuts it, with its following space,
            // out of reply.
            Assert.Equal("CINSP:", PelnoVoTools.f_getarg1(ref reply));
            Assert.Equal("timecode=12.5", PelnoVoTools.f_getarg1(ref reply));
            Assert.Equal("filename=C:\\rec\\f0001.mpg", reply);

            string attribute = "", value = "";
            // The return value is what is left after one attribute=value pair is taken off.
            Assert.Equal("", PelnoVoTools.f_pop_atrval("timecode=12.5", ref attribute, ref value));
            Assert.Equal(new[] { "timecode", "12.5" }, new[] { attribute, value });
            // Double quotes keep the space inside the value and are stripped, and the spaces
            // before the rest are trimmed.
            Assert.Equal("prefix=x", PelnoVoTools.f_pop_atrval("path=\"C:\\my rec\"  prefix=x", ref attribute, ref value));
            Assert.Equal(new[] { "path", "C:\\my rec" }, new[] { attribute, value });
            Assert.Equal("", PelnoVoTools.f_pop_atrval("name='a b'", ref attribute, ref value));
            Assert.Equal("a b", value);
            // A word without '=' gives an empty attribute, with the word as the value.
            Assert.Equal("rest of it", PelnoVoTools.f_pop_atrval("plain rest of it", ref attribute, ref value));
            Assert.Equal(new[] { "", "plain" }, new[] { attribute, value });

            string quoted = "a=\"x y\" b";
            // A space inside quotes does not end the token, and the quotes stay in the token.
            Assert.Equal("a=\"x y\"", PelnoVoTools.f_getarg1(ref quoted));
            Assert.Equal("b", quoted);
        }

        [Fact]
        public void LoadListFromDirectoryListsTheMatchingFiles()
        {
            File.WriteAllText(Path.Combine(m_dir, "one.ovl"), "");
            File.WriteAllText(Path.Combine(m_dir, "two.txt"), "");
            ListBox box = new ListBox();
            Assert.True(PelnoVoTools.LoadListFromDirectory(m_dir, "*.ovl", box));
            // Only the file that matches the pattern is listed, by its name without the folder.
            Assert.Equal(new object[] { "one.ovl" }, box.Items.Cast<object>());
            // A folder that does not exist gives false.
            Assert.False(PelnoVoTools.LoadListFromDirectory(Path.Combine(m_dir, "missing"), "*", box));
        }

        [Fact]
        public void DirectoryCopyTakesSubfoldersOnlyWhenAsked()
        {
            // Creating "source/sub" also creates "source", and Parent gives its full path.
            string source = Directory.CreateDirectory(Path.Combine(m_dir, "source", "sub")).Parent.FullName;
            File.WriteAllText(Path.Combine(source, "top.txt"), "top");
            File.WriteAllText(Path.Combine(source, "sub", "deep.txt"), "deep");

            // Without the recursive flag, files are copied and subfolders are not. The destination
            // folder is created by the copy.
            Assert.True(PelnoVoTools.DirectoryCopy(source, Path.Combine(m_dir, "flat"), false));
            Assert.True(File.Exists(Path.Combine(m_dir, "flat", "top.txt")));
            Assert.False(Directory.Exists(Path.Combine(m_dir, "flat", "sub")));

            Assert.True(PelnoVoTools.DirectoryCopy(source, Path.Combine(m_dir, "tree"), true));
            Assert.Equal("deep", File.ReadAllText(Path.Combine(m_dir, "tree", "sub", "deep.txt")));
            Assert.False(PelnoVoTools.DirectoryCopy(Path.Combine(m_dir, "missing"), Path.Combine(m_dir, "none"), true));
        }
    }

    public class PelnoVoPropertyBagTests
    {
        [Fact]
        public void AddReplacesAndRefusesPastItsSize()
        {
            PelnoVoPropertyBag bag = new PelnoVoPropertyBag(2);
            Assert.True(bag.add("depth", "10"));
            // The same name in another case replaces the value, so it does not use up a slot.
            Assert.True(bag.add("Depth", "12"));
            Assert.True(bag.add("live", "true"));
            // A third distinct name does not fit the size of 2 and is refused.
            Assert.False(bag.add("third", "x"));
            Assert.Equal(2, bag.size);
            // The type of the default decides how the stored text is read: "12" comes back as an
            // int.
            Assert.Equal(12, bag.query("DEPTH", 0));

            Assert.True(bag.remove("DEPTH"));
            Assert.Equal(1, bag.size);
            Assert.Equal(-1, bag.query("depth", -1));
            // The stored "true" is read as a bool.
            Assert.True(bag.query("Live", false));
        }

        [Fact]
        public void QueryAndUpdateIgnoreCase()
        {
            PelnoVoPropertyBag bag = new PelnoVoPropertyBag();
            bag.add("Site", "A1");
            Assert.Equal("A1", bag.query("site", "none"));
            Assert.Equal("none", bag.query("diver", "none"));
            Assert.False(bag.query("missing", false));
            Assert.True(bag.update("SITE", "B2"));
            Assert.Equal("B2", bag.query("Site", ""));
            // update may store a value of another type under an existing name, and query then
            // reads it with that type.
            Assert.True(bag.update("site", 7));
            Assert.Equal(7, bag.query("site", 0));
            Assert.True(bag.update("site", true));
            Assert.True(bag.query("site", false));
            // update never adds a name; it only changes one that exists.
            Assert.False(bag.update("missing", "x"));
        }
    }

    public class PelnoVoRegistryTests : IDisposable
    {
        const string c_key = "Software\\PelnoVoTests";

        public void Dispose()
        {
            // The false argument lets Dispose pass after tests that never created the key.
            Registry.CurrentUser.DeleteSubKeyTree(c_key, false);
        }

        [Fact]
        public void ValuesSetAreReadBack()
        {
            // The hive can be given as a string or as the enum, as the next line shows.
            Assert.True(PelnoVoRegistry.setString("HKCU", c_key, "operator", "Smith"));
            Assert.Equal("Smith", PelnoVoRegistry.getString(PelnoVoRegistry.PELNOVO_REGKEY.HKCU, c_key, "operator"));
            Assert.True(PelnoVoRegistry.setBool("HKCU", c_key, "live", true));
            Assert.True(PelnoVoRegistry.getBool("HKCU", c_key, "live", false));
            Assert.True(PelnoVoRegistry.setLong("HKCU", c_key, "depth", 42));
            Assert.Equal(42, PelnoVoRegistry.getLong("HKCU", c_key, "depth", 0));
            Assert.Equal(42UL, PelnoVoRegistry.getDWORD(PelnoVoRegistry.PELNOVO_REGKEY.HKCU, c_key, "depth"));
            // Five billion does not fit in 32 bits and must still come back whole.
            Assert.True(PelnoVoRegistry.setLong("HKCU", c_key, "size", 5000000000L));
            Assert.Equal(5000000000L, PelnoVoRegistry.getLong("HKCU", c_key, "size", 0));
        }

        [Fact]
        public void DwordValuesReadAsFlagsAndUnsigned()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(c_key))
            {
                key.SetValue("live", 1, RegistryValueKind.DWord);
                // Written as a signed int, this is a negative DWORD. getDWORD must return it
                // unsigned, without sign extension.
                key.SetValue("mask", unchecked((int)0xFFFFFFF0), RegistryValueKind.DWord);
            }
            // A DWORD of 1 is read as true.
            Assert.True(PelnoVoRegistry.getBool("HKCU", c_key, "live", false));
            Assert.Equal(0xFFFFFFF0UL, PelnoVoRegistry.getDWORD("HKCU", c_key, "mask"));
        }

        [Fact]
        public void MissingValuesGiveTheDefault()
        {
            // A missing key gives the default.
            Assert.Equal("none", PelnoVoRegistry.getString("HKCU", c_key + "\\Missing", "operator", "none"));
            // The key now exists but holds no "depth" value, so the default still applies.
            PelnoVoRegistry.setString(PelnoVoRegistry.PELNOVO_REGKEY.HKCU, c_key, "other", "x");
            Assert.Equal(7UL, PelnoVoRegistry.getDWORD("HKCU", c_key, "depth", 7));
            Assert.Equal("", PelnoVoRegistry.getString("HKCU", c_key, "operator"));
        }
    }

    public class PanelWithKeyPressTests
    {
        [Fact]
        public void CommandKeysReachKeyPressEvent()
        {
            PanelWithKeyPress panel = new PanelWithKeyPress();
            string pressed = null;
            panel.KeyPressEvent = key => pressed = key;
            // Using Handle creates the window, which Message.Create needs. F5 types no character,
            // so it can reach KeyPressEvent only through PreProcessMessage.
            Message message = Message.Create(panel.Handle, 0x0100, (IntPtr)Keys.F5, IntPtr.Zero); // WM_KEYDOWN
            panel.PreProcessMessage(ref message);
            Assert.Equal("F5", pressed);
        }
    }

    public class PelnoVoLanProbeTests
    {
        [Fact]
        public void LoopbackAnswersThePing()
        {
            Assert.True(PelnoVoLanProbe.ping("127.0.0.1"));
            // A name under the reserved .invalid domain cannot resolve, so ping must return false
            // instead of throwing.
            Assert.False(PelnoVoLanProbe.ping("no-such-host.invalid"));
        }
    }
}
