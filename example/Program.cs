/*
 * Command-line example that opens a session on a simulated board with TELTAREX_init, queues the
 * image files named after the applet folder and burns them with TELTAREX_burn_bin, then ends the
 * session with TELTAREX_release. Either failure prints the returned message and exits with 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BelsaVia;
using Stubs;

namespace BelsaViaExample
{
    // Usage: BelsaViaExample.exe <applet folder> <image>...
    class Program
    {
        static int Main(string[] args)
        {
            string message;
            // 0x019803A2 is the chip ID the tests call Chip9260. args[0] must be present, or
            // indexing throws before init runs.
            if (!TELTAREX_Control.TELTAREX_init(new SambaBoard(0x019803A2), args[0], false, out message))
            {
                Console.WriteLine(message);
                return 1;
            }

            Queue<byte[]> images = new Queue<byte[]>();
            // Images are queued in command-line order from args[1]. With no image arguments, the
            // queue is empty.
            for (int i = 1; i < args.Length; i++)
                images.Enqueue(File.ReadAllBytes(args[i]));
            if (!TELTAREX_Control.TELTAREX_burn_bin(images, false, out message))
            {
                Console.WriteLine(message);
                return 1;
            }
            TELTAREX_Control.TELTAREX_release();
            return 0;
        }
    }
}
