/*
 * Runs one JsonHttpConnect session through MainRun and then disposes it.
 */
namespace JsonHttpConnect
{
    static class Program
    {
        static void Main()
        {
            using (JsonHttpConnect connect = new JsonHttpConnect())
            {
                connect.MainRun();
            }
        }
    }
}
