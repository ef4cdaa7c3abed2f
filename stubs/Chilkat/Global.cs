// Stand-in for Chilkat's Global (the library is not served here). UnlockBundle is a licence check:
// no licence is present, so it always refuses.
namespace Chilkat
{
    public class Global
    {
        public string LastErrorText { get; private set; } = "";

        public bool UnlockBundle(string unlockCode)
        {
            LastErrorText = "No Chilkat licence is present: the bundle stays locked.";
            return false;
        }
    }
}
