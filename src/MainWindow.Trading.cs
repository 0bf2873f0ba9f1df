/*
 * Holder pairing automatic perpetual sessions with the clear state object.
 */
namespace bianokxnew;

public partial class MainWindow
{
    private sealed partial class anz
    {
        public PerpetualAutoSession[] sessions;
        public anu lor;

        public anz()
        {
        }
    }
}
