// Stand-in for Chilkat's Crypt2 (the library is not served here): the bcrypt check hands on to
// the BCrypt.Net-Next package.
namespace Chilkat
{
    public class Crypt2
    {
        public bool BCryptVerify(string password, string bcryptHash)
        {
            return BCrypt.Net.BCrypt.Verify(password, bcryptHash);
        }
    }
}
