/*
 * Prints a fixed asset name, its Uri.EscapeUriString form and the Uri.UnescapeDataString result of
 * that form, so the round trip can be compared on the console.
 */
using System;
using WXTextureTools.Application.Options;
using wxlog;

namespace WXTextureTools.Application.AppCmdExec
{
    class Test
    {
        public Test()
        {
            string origin = "Sunless_BlueSky _02_Cam_4_Up+Y.e23697b9";
            string eso = Uri.EscapeUriString(origin);
            string un = Uri.UnescapeDataString(eso);
            Console.WriteLine(origin);
            Console.WriteLine(eso);
            Console.WriteLine(un);
        }
    }
}
