namespace Ralmeto
{
    public class signedUrlD
    {
        /// <summary>
        /// Stays null when the response has no signedUrl field, since no default is set.
        /// </summary>
        public string signedUrl { get; set; }
    }
}
