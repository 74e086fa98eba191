/*
 * Holds a session reply: status text, a test flag and response text.
 */
namespace AlteTra.DataEntities
{
    
    public class Bellelor3SessionResponseObject
    {
        public string status;
        public bool test;
        public string response;
    }

}
