using System.Threading.Tasks;

namespace DaltaNex.Repository
{
    /// <summary>
    /// TY is the result type, such as a token or user, returned by every call.
    /// </summary>
    public interface IAuthenticationRepository<T, TY> : IRepository<T>
    {
        /// <summary>
        /// Register for a new account
        /// </summary>
        /// <param name="authType"></param>
        /// <param name="additionalInformation"></param>
        /// <returns></returns>
        public Task<TY> Register(string authType, object additionalInformation);

        /// <summary>
        /// Authenticates the user
        /// </summary>
        /// <param name="authDetails">The credentials to authenticate against</param>
        Task<TY> Authenticate(T authDetails);

        /// <summary>
        /// Validates a token from an external provider
        /// </summary>
        /// <param name="validateDetails"></param>
        /// <returns></returns>
        Task<TY> Validate(T validateDetails);
    }
}
