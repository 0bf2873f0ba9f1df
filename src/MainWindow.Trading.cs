namespace bianokxnew;

public partial class MainWindow
{
    private sealed partial class VenueClearSessions
    {
        /// <summary>
        /// Sessions held together with the ExchangePositionClear instance that owns them.
        /// </summary>
        public PerpetualAutoSession[] sessions;
        public ExchangePositionClear clear;

        public VenueClearSessions()
        {
        }
    }
}
