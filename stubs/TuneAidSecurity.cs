// Stand-in for the activation check. Its algorithm is not part of these sources, so this
// stand-in refuses every email and key: the program always runs in trial mode.
namespace TuneAid
{
    public static class TuneAidSecurity
    {
        public static unsafe bool CheckActivation(sbyte* email, sbyte* key)
        {
            return false;
        }
    }
}
