/*
 * Passes the command-line arguments unchanged to Player.Run.
 */
namespace FrameDumper
{
    class Program
    {
        static void Main(string[] args)
        {
            Player.Run(args);
        }
    }
}
