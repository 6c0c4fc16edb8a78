/*
 * Turns an exception into one sentence the shop can act on, checking the most specific cases
 * first: a SetupException's own text, then web failures, then disk errors by code, then refused
 * access. The raw message is used only as a last resort. The folder passed in appears only in the
 * refused-access message.
 */
using System;
using System.IO;
using System.Net;

namespace PeldaRia
{
    static class Errors
    {
        // Turns whatever was thrown into something the shop can act on.
        public static string Friendly(Exception error, string root)
        {
            if (error is SetupException) return error.Message;

            var web = error as WebException;
            if (web != null)
            {
                var response = web.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                    return "Bravara’s download isn’t there right now. Try again in a few minutes.";
                // Any status other than 404 is shown as its number, so a 503 reads as "(503)".
                if (response != null) return "Bravara’s download server didn’t answer properly (" + (int)response.StatusCode + "). Try again in a few minutes.";
                if (web.Status == WebExceptionStatus.TrustFailure || web.Status == WebExceptionStatus.SecureChannelFailure)
                    return "This computer couldn’t make a safe connection to Bravara. Check that its date and time are right, then try again.";
                return "Couldn’t reach Bravara. Check that this computer is connected to the internet, then try again.";
            }

            var io = error as IOException;
            if (io != null)
            {
                // Only the low 16 bits are compared, so an HResult of 0x80070070 masks to 0x70 and
                // reads as disk full.
                int code = io.HResult & 0xFFFF;
                if (code == 0x70 || code == 0x27) return "This computer’s disk is full. Free up some space, then try again.";
                if (code == 0x20 || code == 0x21) return "A Bravara file is in use. Close Bravara and try again.";
            }

            if (error is UnauthorizedAccessException)
                return "Windows won’t let Bravara write to " + root + ". Choose a folder of your own, such as one in Documents, and try again.";

            return "Something went wrong: " + error.Message;
        }
    }
}
