// HostAccountStore's strings are hidden; by the user's rule nothing decodes them, so ShiftChars hands its text back as it is.
namespace WebHostTools
{
    static class TextTransform
    {
        public static string ShiftChars(string text, int key)
        {
            return text;
        }
    }
}
