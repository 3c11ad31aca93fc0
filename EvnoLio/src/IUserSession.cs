namespace EvnoLio
{
    public interface IUserSession
    {
        /// <summary>
        /// Stores the refresh token together with the Cognito user name it was issued for.
        /// </summary>
        void SaveRefreshToken(string refreshToken, string cognitoUserName);

        /// <summary>
        /// Signs out the user.
        /// </summary>
        void SignoutUser();

        /// <summary>
        /// Gets saved refresh token.
        /// </summary>
        string GetRefreshToken();

        /// <summary>
        /// Gets the user id.
        /// </summary>
        string GetUserId();

        /// <summary>
        /// Super-user mode and the project access granted under it.
        /// </summary>
        bool AssumeSuperUser();
        string SuperUserProjectAccess();
    }
}
