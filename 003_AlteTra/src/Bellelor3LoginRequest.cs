/*
 * Holds the login and password values of a login request.
 */
namespace AlteTra
{
    public class Bellelor3LoginRequest
    {
        public string login;
        public string password;
    }
}
