// Stand-in for a harness program that PV2Monitor keeps running: it does nothing but stay
// running until it is killed.
class Harness
{
    static void Main()
    {
        System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
    }
}
