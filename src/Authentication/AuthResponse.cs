namespace IntunePlugin.Authentication
{
    /// <summary>
    /// AuthToken is set only by SuccessResult and stays null in error results.
    /// </summary>
    public class AuthResponse : Response
    {
        /// <summary>
        /// Gets the authentication token.
        /// </summary>
        public string AuthToken { get; private set; }

        /// <summary>
        /// Results of successful request.
        /// </summary>
        /// <param name="authToken">The authentication token.</param>
        public static AuthResponse SuccessResult(string authToken)
        {
            return new AuthResponse { Success = true, AuthToken = authToken };
        }

        /// <summary>
        /// Builds a failed response; AuthToken is left unset.
        /// </summary>
        public static AuthResponse ErrorResult(string errorMessage)
        {
            return new AuthResponse { Success = false, ErrorMessage = errorMessage };
        }
    }
}
