using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using PelnoVo;

// The one short program a caller of PelnoVo writes: an overlay that shows an event, then an
// encoder that records a few seconds and takes a still. "DVRi" picks the DVR encoder, whose
// DVR program (or its stand-in) must be listening on 127.0.0.1:1259; the MP4 one is the default.
class Example
{
    // run the message loop, as a Windows Forms program does, so that the overlay's tics run
    static void RunMessageLoop(int a_seconds)
    {
        DateTime end = DateTime.Now.AddSeconds(a_seconds);
        while (DateTime.Now < end)
        {
            Application.DoEvents();
            Thread.Sleep(50);
        }
    }

    static void Report(string a_step, bool a_result, INETmcEncoder a_encoder)
    {
        Console.WriteLine(a_step + ": " + a_result + " (" + a_encoder.getErrorCode() + " " + a_encoder.getErrorMessage() + ")");
    }

    static void Main(string[] args)
    {
        if (Directory.Exists("example-output"))
            Directory.Delete("example-output", true);
        string output = Directory.CreateDirectory("example-output").FullName;

        overlay display = new overlay(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "overlay.xml"));
        Console.WriteLine("overlay loaded: " + display.isOverloadLoaded + ", " + display.getOverlayStatus());
        display.showEvent("EXAMPLE EVENT", "shown on a tic");
        RunMessageLoop(4);
        Console.WriteLine("overlay screen, vtxt-COM1.txt:");
        Console.Write(File.ReadAllText("vtxt-COM1.txt"));
        display.overlayEnable = false;
        Console.WriteLine("overlay disabled: " + display.getOverlayStatus());

        bool useDVR = args.Length > 0 && args[0] == "DVRi";
        INETmcEncoder encoder = useDVR ? PelnoVoManager.CreateDVR(0, 0x401, 0, 5000)
                                       : PelnoVoManager.CreateMP4(0, 0x401, 0x402, 0x403);
        encoder.SetProperty("encoderIP", "127.0.0.1");
        encoder.fileTemplate = Path.Combine(output, "record");
        Report("open " + encoder.getEncoderType(), encoder.Open(), encoder);
        Report("record", encoder.Record(3), encoder);
        RunMessageLoop(3);
        Console.WriteLine("recording " + encoder.fileName + " at " + encoder.recTimecode.ToString("0.0") + " s");
        Report("stop", encoder.Stop(), encoder);
        Report("still", encoder.Still(Path.Combine(output, "still.jpg")), encoder);
        encoder.Close();

        Console.WriteLine("files made:");
        foreach (string file in Directory.GetFiles(output))
            Console.WriteLine("  " + file);
    }
}
