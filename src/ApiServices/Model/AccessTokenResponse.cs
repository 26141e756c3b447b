/*
 * Holds the token endpoint's reply. AccessToken supplies the Bearer header, and ExpiresIn, in
 * seconds, decides when ApiServiceClient logs in again.
 */
namespace MelleVo.Proctoring.ApiServices.Model
{
	public class AccessTokenResponse
	{
        public string AccessToken { get; set; }
        public int ExpiresIn { get; set; }
        public int RefreshExpiresIn { get; set; }
        public string RefreshToken { get; set; }
        public string TokenType { get; set; }
        public int Notbeforepolicy { get; set; }
        public string SessionState { get; set; }
        public string Scope { get; set; }
    }
}
