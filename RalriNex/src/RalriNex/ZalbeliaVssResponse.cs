/*
 * Holds three settable strings (a status, a response and an identifier), each null until assigned
 * and stored without any checks.
 */
using Amazon;

namespace RalriNex
{
    public class ZalbeliaVssResponse
    {
        string status;
        string response;
        string guidString;

        public ZalbeliaVssResponse()
        {
        }

        public string Status
        {
            get { return status; }
            set { status = value; }
        }
        public string Response
        {
            get { return response; }
            set { response = value; }
        }
        /// <summary>
        /// Kept as a plain string, so any text is accepted and nothing checks its format.
        /// </summary>
        public string guid
        {
            get { return guidString; }
            set { guidString = value; }
        }
    }
}
