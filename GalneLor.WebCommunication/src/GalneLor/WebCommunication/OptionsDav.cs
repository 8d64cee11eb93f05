/*
 * Turns the Allow header of a WebDAV OPTIONS response into ComEntryOptions values, which callers
 * read back through GetResult. DoSend sends the request through CreateResponse, reads the header
 * and stores the converted array in result, so GetResult returns null until a send has happened.
 * GetOptions is static and works on any comma-separated method list.
 */
using System.Net;
using System.Collections.Generic;
using System;
using GalneLor.Common;

namespace GalneLor.WebCommunication
{
    public class OptionsDav : DavCommand
    {
        /// <summary>
        /// Null until DoSend runs, and replaced on every send.
        /// </summary>
        ComEntryOptions[] result;

        public OptionsDav(ConnectionInfo con)
            : base(con, "OPTIONS")
        {
        }

        public override Object GetResult()
        {
            return result;
        }

        protected override WebResponse DoSend(WebRequest request)
        {
            WebResponse response = CreateResponse(request);
            // A missing Allow header is taken as an empty one, which gives no options.
            string allowStr = response.Headers["Allow"] ?? "";
            result = GetOptions(allowStr);
            return response;
        }
        
        /// <summary>
        /// Example: "GET,HEAD,PUT" gives DOWNLOAD, EXISTS and CREATE in that order. Unknown names
        /// are ignored, and an empty string gives an empty array.
        /// </summary>
        public static ComEntryOptions[] GetOptions(string options)
        {
            List<ComEntryOptions> optionList = new List<ComEntryOptions>();
            // The pieces are not trimmed, so each switch case must match the exact text between
            // commas, spaces included.
            string[] allowed = options.Split(',');
            // UPDATE is added only when POST is followed directly by UPDATE with no space in
            // between, and it then comes before all other entries.
            if (options.Contains("POST,UPDATE"))
                optionList.Add(ComEntryOptions.UPDATE);

            foreach (string one in allowed)
            {
                // Matching is case-sensitive and nothing is de-duplicated, so "CHECKOUT" and "
                // CHECKOUT" in one header both add CHECKOUT.
                switch (one)
                {
                    case "OPTIONS": optionList.Add(ComEntryOptions.OPTIONS); break;
                    case "GET": optionList.Add(ComEntryOptions.DOWNLOAD); break;
                    case "HEAD": optionList.Add(ComEntryOptions.EXISTS); break;
                    case "PROPFIND": optionList.Add(ComEntryOptions.DIR); break;
                    case "COPY": optionList.Add(ComEntryOptions.COPY); break;
                    case "DELETE": optionList.Add(ComEntryOptions.DELETE); break;
                    case "POST": optionList.Add(ComEntryOptions.POST); break;
                    case "PROPPATCH": optionList.Add(ComEntryOptions.SETPROPERTIES); break;
                    case "MOVE": optionList.Add(ComEntryOptions.MOVE); break;
                    case "PUT": optionList.Add(ComEntryOptions.CREATE); break;
                    case "VERSION-CONTROL": optionList.Add(ComEntryOptions.VERSIONCONTROL); break;
                    case "CHECKOUT": optionList.Add(ComEntryOptions.CHECKOUT); break;
                    case "UNCHECKOUT": optionList.Add(ComEntryOptions.UNCHECKOUT); break;
                    case " CHECKOUT": optionList.Add(ComEntryOptions.CHECKOUT); break;
                    case " CHECKIN": optionList.Add(ComEntryOptions.CHECKIN); break;
                    case " LOCK": optionList.Add(ComEntryOptions.LOCK); break;
                    case "UNLOCK": optionList.Add(ComEntryOptions.UNLOCK); break;
                    case "MKCOL": optionList.Add(ComEntryOptions.MKDIR); break;
                    case "PUBLISH": optionList.Add(ComEntryOptions.PUBLISH); break;
                    case "DROPPOINT-VALID": optionList.Add(ComEntryOptions.DROPPOINTVALID); break;
                    case "INVITE": optionList.Add(ComEntryOptions.INVITE); break;
                    case "REMOVE-INV": optionList.Add(ComEntryOptions.REMOVEINVITATION); break;
                }
            }

            return optionList.ToArray();
        }

    }
}
