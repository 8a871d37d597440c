/*
 * Serves an application cache manifest built from a configuration URL given as configbase or
 * viewerconfiguri. ProcessRequest trims that URL to a base and answers 403 when the base's scheme
 * and authority differ from the ViewerSite app setting. It then fetches viewer.appcache under the
 * base, replaces its {Name} tokens from a per-request dictionary and writes the result as
 * text/cache-manifest. Requests with neither parameter get nothing written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Configuration;

namespace Viewer
{
    public class manifest : IHttpHandler
    {
        public String FailureManifest = "";

        /// <summary>
        /// Filled by ProcessRequest before ReplaceTokens runs; this per-request state is why
        /// IsReusable returns false.
        /// </summary>
        private Dictionary<String, string> _replacementTokens = new Dictionary<string, string>();

        #region IHttpHandler Members

        public void ProcessRequest(HttpContext context)
        {
            string viewerConfigUri = context.Request.QueryString["viewerconfiguri"];
            string configBase = context.Request.QueryString["configbase"];

            if (viewerConfigUri != null || configBase != null )
            {
            try
            {
                var paths = (configBase != null) ? configBase.Split('/') 
                                                 : viewerConfigUri.Split('/');

                var newPaths = new string[(configBase != null) ? paths.Length - 3 : paths.Length - 4 ];

                Array.Copy(paths, 0, newPaths, 0, (configBase != null) ? paths.Length - 3 : paths.Length - 4);
                var baseUrl = string.Join("/", newPaths);
                var manifestUri = baseUrl + "/viewer.appcache";
                if (new Uri(manifestUri).GetLeftPart(UriPartial.Authority) != WebConfigurationManager.AppSettings["ViewerSite"])
                {
                    context.Response.StatusCode = 403;
                    context.Response.End();
                    return;
                }

                _replacementTokens["ViewerBaseUrl"] = string.Empty;
                _replacementTokens["VirtualDirectoryUrl"] = baseUrl + "/";
                _replacementTokens["RelativeProtocol"] = context.Request.IsSecureConnection
                                                             ? "https:"
                                                             : "http:";


                var request = WebRequest.Create(new Uri(manifestUri));
                request.Method = context.Request.HttpMethod;
                request.Method = "GET";

                WebResponse response = null;
                try
                {
                    response = request.GetResponse();
                }
                catch (WebException webExc)
                {
                    // The status description names the WebException status, such as ProtocolError.
                    context.Response.StatusCode = 500;
                    context.Response.StatusDescription = webExc.Status.ToString();
                    context.Response.Write(webExc.Response);
                    context.Response.End();
                    return;
                }

                if (response != null)
                {
                    context.Response.ContentType = "text/cache-manifest";
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        var reader = new BinaryReader(responseStream);
                        byte[] bytes;
                        // ContentLength is -1 when the upstream size is unknown; the stream is
                        // then read to its end instead.
                        if (response.ContentLength >= 0)
                        {
                            bytes = reader.ReadBytes((int) response.ContentLength);
                        }
                        else
                        {
                            var buffer = new MemoryStream();
                            responseStream.CopyTo(buffer);
                            bytes = buffer.ToArray();
                        }
                        reader.Close();
                        string responseString = Encoding.UTF8.GetString(bytes);
                        byte[] newBytes = Encoding.UTF8.GetBytes(ReplaceTokens(responseString));
                        context.Response.OutputStream.Write(newBytes, 0, newBytes.Length);
                        response.Close();
                    }
                }
                context.Response.End();
            }
            catch (Exception)
            {
                throw;
            }
            }
        }

        private string ReplaceTokens(string resourceValue)
        {
            // Non-greedy, so each match ends at the next '}':
            // "{VirtualDirectoryUrl}js/{RelativeProtocol}" gives two matches. '.' excludes
            // newlines, so braces on different lines never pair.
            const string tokenPattern = @"\{(.*?)\}";
            return Regex.Replace(resourceValue, tokenPattern, TokenMatchEvaluator);
        }

        public string TokenMatchEvaluator(Match match)
        {
            var key = match.Groups[1].Value;
            // The dictionary compares keys case-sensitively, so {viewerbaseurl} is left as
            // written.
            if (_replacementTokens.ContainsKey(key))
            {
                return _replacementTokens[key];
            }
            return "{" + key + "}"; //Just return the original that was matched
        }

        public bool IsReusable
        {
            get { return false; }
        }

        #endregion
    }
}
