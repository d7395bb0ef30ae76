/*
 * Plain string holder for per-user session settings such as an error message, directory paths,
 * acceptTC and client credentials.
 */
using System;

namespace Torvirix.CDAValidation.Entity
{
    public class UserData
    {
        public  String errorMessage { get; set; }
        public string tempDir { get; set; }
        public string acceptTC { get; set; }
        public String clientId { get; set; }
        public String clientSecret { get; set; }
        public string clientDownloadDir { get; set; }

    }
}
