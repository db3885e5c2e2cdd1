/*
 * Chooses an address and scheme for a device by trying its web server on each address in order,
 * with AnswersAsync deciding what counts as an answer.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace TALDEZA.LanviNix.Discovery
{
    public static class Util
    {
        private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(2);

        /// <summary>
        /// The first address whose web server answers at all (any HTTP status counts), https before
        /// http when secure; an invalid method when none answers.
        /// </summary>
        public static async Task<CommunicationMethod> BestCommunicationMethodAsync(List<string> ips, bool secure)
        {
            // Attempts run one after another and each waits up to 2 s, so a secure search over
            // three silent addresses takes up to 12 s.
            foreach (var ip in ips ?? new List<string>())
            {
                if (secure)
                {
                    var https = new CommunicationMethod(ip, 443, true);
                    if (await AnswersAsync(https))
                    {
                        return https;
                    }
                }
                var http = new CommunicationMethod(ip, 80, false);
                if (await AnswersAsync(http))
                {
                    return http;
                }
            }
            return new CommunicationMethod();
        }

        private static async Task<bool> AnswersAsync(CommunicationMethod method)
        {
            var request = WebRequest.CreateHttp(method.MakeUri(""));
            var response = request.GetResponseAsync();
            if (await Task.WhenAny(response, Task.Delay(AnswerTimeout)) != response)
            {
                // On timeout the request is aborted so it does not keep running.
                request.Abort();
                return false;
            }
            try
            {
                (await response).Dispose();
                return true;
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // A WebException that carries a response means the server replied with an error
                // status such as 404, which still counts as an answer.
                ex.Response.Dispose();
                return true;
            }
            catch (Exception)
            {
                // A failure with no response, such as a refused connection, means no answer.
                return false;
            }
        }
    }
}
