/*
 * Checks the arguments, then runs one VCDiff encode or decode over three files. It returns 2 on a
 * usage error and 0 once coding ends.
 */
using System;
using System.IO;
using VCDiffDotNet;

namespace Example
{
    /// <summary>
    /// VCDiffDotNet's example: Example.exe encode &lt;dictionary&gt; &lt;target&gt; &lt;delta&gt;, or
    /// Example.exe decode &lt;dictionary&gt; &lt;delta&gt; &lt;output&gt;, with the default Setting.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 4 || (args[0] != "encode" && args[0] != "decode"))
            {
                Console.Error.WriteLine("usage: Example.exe encode <dictionary> <target> <delta> | decode <dictionary> <delta> <output>");
                return 2;
            }
            // args[2] is the target when encoding and the delta when decoding. args[3] is created
            // or truncated in both modes. The streams close before the VCDiff is disposed, and an
            // exception from coding leaves Main without a return code.
            using (VCDiff vcdiff = new VCDiff())
            using (Stream dictionary = File.OpenRead(args[1]), input = File.OpenRead(args[2]), output = File.Create(args[3]))
            {
                if (args[0] == "encode")
                    vcdiff.Encode(dictionary, input, output);
                else
                    vcdiff.Decode(dictionary, input, output);
            }
            return 0;
        }
    }
}
