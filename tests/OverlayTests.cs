/*
 * Tests the text overlay at two levels: PelnoVoVTXT directly, and overlay on top of it. Each test
 * reads its screen back from the vtxt-COM<n>.txt file that Screen.Of loads. Each test uses its own
 * COM number, so no two tests share a screen file. Anything done on a tic needs the Windows Forms
 * message loop, which Screen.PumpUntil runs until a condition holds or a time limit passes. The
 * configuration and template tests work in a temporary directory for their XML and .ovl files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PelnoVo;
using Xunit;

namespace PelnoVo.Tests
{
    // The overlay device stand-in shows its screen in vtxt-COM<n>.txt, in the working directory.
    static class Screen
    {
        public static string[] Of(int a_port)
        {
            // Each screen row is one line of the file, padded with spaces to the device width.
            return File.ReadAllLines("vtxt-COM" + a_port + ".txt");
        }

        // run the message loop, as the overlay's caller does, until the condition holds or the time is up
        public static bool PumpUntil(Func<bool> a_condition, int a_seconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The condition is checked before each pump, so the method returns at once if it
            // already holds; on timeout it returns false for the caller to assert on.
            while (!a_condition())
            {
                if (watch.Elapsed.TotalSeconds > a_seconds) return false;
                Application.DoEvents();
                System.Threading.Thread.Sleep(50);
            }
            return true;
        }

        // an overlay on the stand-in device COM<port>, not yet enabled
        public static overlay OnDevice(int a_port, int a_width, int a_height)
        {
            // Only the device and size are set; the overlay opens once a test sets overlayEnable
            // to true.
            overlay display = new overlay();
            display.overlayDevice = "COM" + a_port + ":";
            display.overlayWidth = a_width;
            display.overlayHeight = a_height;
            return display;
        }
    }

    public class PelnoVoVTXTTests
    {
        [Fact]
        public void OpenReadsTheDeviceOnComOrTcpAndRefusesOtherPaths()
        {
            PelnoVoVTXT device = new PelnoVoVTXT();
            // With no size given, the device comes up at 36 x 16, as devinfo and the 16 screen
            // rows show.
            Assert.True(device.Open("COM2:"));
            Assert.True(device.isOpen());
            Assert.Equal("VTXT-STANDIN-MASTER", device.firmware);
            Assert.Equal("VTXT-STANDIN COM2 36x16", device.devinfo);
            Assert.Equal(16, Screen.Of(2).Length);
            device.Shutdown();
            Assert.False(device.isOpen());

            // A tcp: address is also accepted, and this one reports itself as COM1 at the 20 x 4
            // asked for; a path such as LPT1: makes Open return false.
            Assert.True(device.Open("tcp:127.0.0.1:4000", 20, 4));
            Assert.Equal("VTXT-STANDIN COM1 20x4", device.devinfo);
            device.Shutdown();

            Assert.False(new PelnoVoVTXT().Open("LPT1:"));
        }

        [Fact]
        public void WritesLandOnTheScreenAndClsClearsIt()
        {
            PelnoVoVTXT device = new PelnoVoVTXT();
            Assert.True(device.Open("COM3:", 12, 3));
            Assert.True(device.SetCallback(1, 0x400));

            // After hello is written at column 2, the position is 2 + 5 = 7 on row 0.
            Assert.True(device.WriteLine(2, 0, "hello", false));
            int x = 0, y = 0;
            Assert.True(device.GetPosition(ref x, ref y));
            Assert.Equal(7, x);
            Assert.Equal(0, y);
            device.WriteLine(0, 1, "XXXXXXXXXXXX", false);
            // With the last argument true, the XXXX first written on row 1 is gone in the expected
            // screen, leaving only abc at column 3.
            device.WriteLine(3, 1, "abc", true);
            device.WriteCharacter(11, 2, 'Z', false);
            // The two numbers pick characters 6 to 10 of HELLO WORLD, so WORLD lands at column 0
            // and the Z at column 11 stays.
            device.WriteLine(0, 2, "HELLO WORLD", 6, 5, false);
            Assert.Equal(new[] { "  hello     ", "   abc      ", "WORLD      Z" }, Screen.Of(3));

            Assert.True(device.Cls());
            Assert.All(Screen.Of(3), line => Assert.Equal(new string(' ', 12), line));
            device.WriteLine(0, 0, "again", false);
            // The next assert expects row 0 to read blank as soon as QueueCls returns.
            Assert.True(device.QueueCls());
            Assert.Equal(new string(' ', 12), Screen.Of(3)[0]);
            device.Shutdown();
            // After Shutdown, writes are refused.
            Assert.False(device.WriteLine(0, 0, "closed", false));
        }
    }

    public class OverlayConfigurationTests : WithTempDirectory
    {

        [Fact]
        public void SaveThenLoadKeepsEveryValue()
        {
            string file = Path.Combine(m_dir, "overlay.xml");
            overlay saved = new overlay();
            saved.overlayDevice = "COM5:";
            saved.overlayWidth = 40;
            saved.overlayHeight = 12;
            saved.clsOnClose = false;
            saved.templateAutoLoad = true;
            saved.templatePath = "screen.ovl";
            saved.datetimeEnable = true;
            saved.datetimeUseSTD = false;
            saved.datetimeFormat = "HH:mm";
            saved.datetimeX = 1;
            saved.datetimeY = 2;
            saved.datetimeAlign = "RIGHT";
            saved.labelEnable = true;
            saved.labelText = "DIVE 7";
            saved.labelX = 3;
            saved.labelY = 4;
            saved.labelAlign = "CENTER";
            saved.eventEnable = true;
            saved.eventText = "ANODE";
            saved.eventX = 5;
            saved.eventY = 6;
            saved.eventAlign = "RIGHT";
            saved.commentEnable = true;
            saved.commentMaxWidth = 8;
            saved.commentText = "good condition";
            saved.commentX = 7;
            saved.commentY = 8;
            saved.commentAlign = "CENTER";
            saved.autoclearEnable = false;
            saved.autoclearTimeOut = 9;
            Assert.True(saved.save(file));

            overlay loaded = new overlay();
            Assert.True(loaded.load(file));
            Assert.True(loaded.isOverloadLoaded);
            Assert.Equal(file, loaded.currentFilename);
            // overlayEnable comes back false because it was never turned on; the other values come
            // back as saved.
            Assert.Equal(new object[] { "COM5:", 40, 12, false, false, true, "screen.ovl" },
                new object[] { loaded.overlayDevice, loaded.overlayWidth, loaded.overlayHeight, loaded.overlayEnable, loaded.clsOnClose, loaded.templateAutoLoad, loaded.templatePath });
            Assert.Equal(new object[] { true, false, "HH:mm", 1, 2, "RIGHT" },
                new object[] { loaded.datetimeEnable, loaded.datetimeUseSTD, loaded.datetimeFormat, loaded.datetimeX, loaded.datetimeY, loaded.datetimeAlign });
            Assert.Equal(new object[] { true, "DIVE 7", 3, 4, "CENTER" },
                new object[] { loaded.labelEnable, loaded.labelText, loaded.labelX, loaded.labelY, loaded.labelAlign });
            Assert.Equal(new object[] { true, "ANODE", 5, 6, "RIGHT" },
                new object[] { loaded.eventEnable, loaded.eventText, loaded.eventX, loaded.eventY, loaded.eventAlign });
            // commentText comes back as good con: with commentMaxWidth 8, the 14 characters of
            // good condition are cut to their first 8.
            Assert.Equal(new object[] { true, "good con", 7, 8, "CENTER", 8 },
                new object[] { loaded.commentEnable, loaded.commentText, loaded.commentX, loaded.commentY, loaded.commentAlign, loaded.commentMaxWidth });
            Assert.Equal(new object[] { false, 9 }, new object[] { loaded.autoclearEnable, loaded.autoclearTimeOut });
        }

        [Fact]
        public void SecondSaveKeepsTheOldCopy()
        {
            string file = Path.Combine(m_dir, "overlay.xml");
            overlay config = new overlay();
            config.labelText = "first";
            Assert.True(config.save(file));
            config.labelText = "second";
            // Saving over an existing file keeps its earlier contents as the file name plus .old,
            // which still loads with the first label.
            Assert.True(config.save(file));

            overlay old = new overlay();
            Assert.True(old.load(file + ".old"));
            Assert.Equal("first", old.labelText);
        }

        [Fact]
        public void LoadOfAMissingFileFails()
        {
            overlay config = new overlay();
            // A missing file makes load return false and leaves isOverloadLoaded false.
            Assert.False(config.load(Path.Combine(m_dir, "missing.xml")));
            Assert.False(config.isOverloadLoaded);
        }
    }

    public class OverlayDisplayTests
    {
        // an overlay on the stand-in device COM<port>, of 30 x 8, showing events and comments
        static overlay Enabled(int a_port)
        {
            // 30 columns by 8 rows; setting overlayEnable last opens the device with the size and
            // flags already in place.
            overlay display = Screen.OnDevice(a_port, 30, 8);
            display.eventEnable = true;
            display.commentEnable = true;
            display.overlayEnable = true;
            return display;
        }

        [Fact]
        public void EventAndCommentLandAtTheirAlignedPositions()
        {
            overlay display = Enabled(4);
            Assert.True(display.isOverlayOpen());
            Assert.Equal("open", display.getOverlayStatus());

            display.eventY = 1;
            // Setting the text writes it at once, and FIRE lands at column 0 of row 1.
            display.eventText = "FIRE";
            Assert.StartsWith("FIRE ", Screen.Of(4)[1]);
            display.eventAlign = "CENTER";
            display.eventX = 15;
            display.eventText = "ABCD";
            // CENTER puts the middle of the text at eventX: 15 − 4 / 2 = 13 spaces, then ABCD,
            // then 13 more to fill 30.
            Assert.Equal(new string(' ', 13) + "ABCD" + new string(' ', 13), Screen.Of(4)[1]);

            display.commentAlign = "RIGHT";
            display.commentX = 29;
            display.commentY = 2;
            display.commentMaxWidth = 5;
            display.commentText = "north east";
            // The comment is cut to commentMaxWidth 5, giving north, and RIGHT ends it just before
            // commentX: 29 − 5 = 24 spaces come first.
            Assert.Equal(new string(' ', 24) + "north ", Screen.Of(4)[2]);

            // overlayManager(true) shows the manager window. Its Label holds the event and comment
            // on two lines and updates on each tic, hence the wait of up to 3 s for LATER.
            display.overlayManager(true);
            overlayManager manager = Application.OpenForms.OfType<overlayManager>().Single();
            Assert.True(manager.Visible);
            Assert.Equal("ABCD" + Environment.NewLine + "north", manager.Controls[0].Text);
            display.eventText = "LATER";
            Assert.True(Screen.PumpUntil(() => manager.Controls[0].Text.StartsWith("LATER", StringComparison.Ordinal), 3));
            display.overlayManager(false);
            Assert.False(manager.Visible);

            // Disabling clears the screen, with clsOnClose left unset, and closes the manager
            // window.
            display.overlayEnable = false;
            Assert.False(display.isOverlayOpen());
            Assert.All(Screen.Of(4), line => Assert.Equal(new string(' ', 30), line));
            Assert.Empty(Application.OpenForms.OfType<overlayManager>());
        }

        [Fact]
        public void WriteLineIsCutAtTheOverlayWidthAndClsClears()
        {
            overlay display = Enabled(5);
            // Only 30 − 25 = 5 characters fit, 01234, and the position ends at column 30 of row 5.
            Assert.True(display.writeLine(25, 5, "0123456789"));
            Assert.Equal(new string(' ', 25) + "01234", Screen.Of(5)[5]);
            int x = 0, y = 0;
            Assert.True(display.GetPosition(ref x, ref y));
            Assert.Equal(new[] { 30, 5 }, new[] { x, y });

            display.cls();
            Assert.All(Screen.Of(5), line => Assert.Equal(new string(' ', 30), line));
            // With clsOnClose false, text written before disabling stays on the device.
            display.clsOnClose = false;
            display.writeLine(0, 0, "kept");
            display.overlayEnable = false;
            Assert.StartsWith("kept", Screen.Of(5)[0]);
            // Once the overlay is disabled, writeLine returns false.
            Assert.False(display.writeLine(0, 0, "closed"));
        }

        [Fact]
        public void TicsWriteTheLabelAndTimeAndShowAQueuedEventThenClearIt()
        {
            overlay display = Screen.OnDevice(6, 30, 8);
            display.eventEnable = true;
            display.eventY = 3;
            display.datetimeEnable = true;
            display.labelEnable = true;
            display.labelText = "DIVE 7";
            display.labelY = 1;
            display.autoclearEnable = true;
            display.autoclearTimeOut = 2;
            display.commentMaxWidth = 10;
            display.overlayEnable = true;

            // showEvent only queues the event: it is not on row 3 until a tic writes it, and the
            // comment is cut to commentMaxWidth 10, giving zone north.
            display.showEvent("ALARM", "zone north wing 12");
            Assert.DoesNotContain("ALARM", Screen.Of(6)[3]);
            Assert.True(Screen.PumpUntil(() => Screen.Of(6)[3].StartsWith("ALARM", StringComparison.Ordinal), 5));
            Assert.Equal("ALARM", display.eventText);
            Assert.Equal("zone north", display.commentText);
            // The tic also writes the date, beginning in dd/MM/yyyy form, on row 0 and the label
            // on row 1.
            Assert.StartsWith(DateTime.Now.ToString("dd/MM/yyyy"), Screen.Of(6)[0]);
            Assert.StartsWith("DIVE 7 ", Screen.Of(6)[1]);
            // refresh with LABEL changes the label text, which a later tic writes.
            display.refresh("LABEL", "DIVE 8");
            Assert.True(Screen.PumpUntil(() => Screen.Of(6)[1].StartsWith("DIVE 8 ", StringComparison.Ordinal), 2));
            // The shorter DIVE must overwrite all of DIVE 8, so the row must read DIVE padded with
            // spaces to 30.
            display.labelText = "DIVE";
            Assert.True(Screen.PumpUntil(() => Screen.Of(6)[1] == "DIVE".PadRight(30), 2));
            // With autoclearTimeOut 2, the event row must empty within 5 s, and eventText with it.
            Assert.True(Screen.PumpUntil(() => Screen.Of(6)[3].Trim() == "", 5));
            Assert.Equal("", display.eventText);
            display.overlayEnable = false;
        }

        [Fact]
        public void TheAutomaticRefreshLetsAnEventClearOnTime()
        {
            overlay display = Enabled(8);
            display.commentY = 1;
            display.autoclearEnable = true;
            display.autoclearTimeOut = 6; // showEvent counts one, the clear falls on tic 5, the first automatic refresh
            display.showEvent("ALARM", "north");
            Assert.True(Screen.PumpUntil(() => display.eventText == "", 7));
            Assert.All(Screen.Of(8).Take(2), line => Assert.Equal(new string(' ', 30), line));
            display.overlayEnable = false;
        }

        [Fact]
        public void AFailedOpenLeavesNoManagerTicking()
        {
            // LPT1: is refused, so the first enable leaves the overlay closed; the second, on
            // COM9:, opens it.
            overlay display = Screen.OnDevice(9, 30, 8);
            display.overlayDevice = "LPT1:";
            display.overlayEnable = true;
            Assert.False(display.isOverlayOpen());
            display.overlayDevice = "COM9:";
            display.overlayEnable = true;
            display.autoclearEnable = true;
            display.autoclearTimeOut = 4;
            display.showEvent("ALARM", "");
            Stopwatch watch = Stopwatch.StartNew();
            Assert.True(Screen.PumpUntil(() => display.eventText == "", 5));
            // With autoclearTimeOut 4, the clear must take more than 2.2 s. If the failed open had
            // left its own manager ticking beside the new one, the count would advance about twice
            // a second and the clear would come sooner.
            Assert.InRange(watch.Elapsed.TotalSeconds, 2.2, 5);
            display.overlayEnable = false;
        }
    }

    public class OverlayTemplateTests : WithTempDirectory
    {

        string Template()
        {
            string file = Path.Combine(m_dir, "screen.ovl");
            // In the expected screens, this template puts Hi there at column 3 of row 0, leaves
            // row 1 blank and puts A B at column 0 of row 2.
            File.WriteAllLines(file, new[] { "\u0001\u0001\u0001Hi there", "\u0002", "A B" });
            return file;
        }

        [Fact]
        public void LoadOverlayTextWritesTheTemplateToTheDevice()
        {
            overlay display = Screen.OnDevice(7, 12, 4);
            display.overlayEnable = true;
            // The old text is gone after loading, because every row is rewritten, including row 3,
            // which the template does not reach.
            display.writeLine(0, 1, "old text");

            Assert.True(display.loadOverlayText(Template()));
            Assert.Equal(new[] { "   Hi there ", new string(' ', 12), "A B         ", new string(' ', 12) }, Screen.Of(7));
            // A missing template makes loadOverlayText return false.
            Assert.False(display.loadOverlayText(Path.Combine(m_dir, "missing.ovl")));
            display.overlayEnable = false;
        }

        [Fact]
        public void LabelsTakeTheTemplateAndSaveItBack()
        {
            overlay config = new overlay();
            Label[] lines = { new Label(), new Label(), new Label() };
            // This form fills Labels instead of a device, 3 rows of 12 columns, with no overlay
            // opened.
            Assert.True(config.loadOverlayText(Template(), lines, 3, 12, 3, false));
            Assert.Equal(new[] { "   Hi there ", new string(' ', 12), "A B         " }, lines.Select(l => l.Text));

            string saved = Path.Combine(m_dir, "saved.ovl");
            Assert.True(config.saveOverlayText(saved, lines, 3, 12, 3));
            Assert.Equal(new[] { "\u0001\u0001\u0001Hi there\u0001", "\u0002", "A B\u0001\u0001\u0001\u0001\u0001\u0001\u0001\u0001\u0001" }, File.ReadAllLines(saved));

            Label[] again = { new Label(), new Label(), new Label() };
            // Loading the saved file must give the same Label texts, so save and load round-trip.
            Assert.True(config.loadOverlayText(saved, again, 3, 12, 3, false));
            Assert.Equal(lines.Select(l => l.Text), again.Select(l => l.Text));
        }
    }
}
