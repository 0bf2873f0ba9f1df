using Newtonsoft.Json.Linq;
using Nethereum.Signer;
using Nethereum.Signer.EIP712;
using Nethereum.Util;
using System.Net.Http;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfBrush = System.Windows.Media.Brush;
using Binance.Net.Interfaces.Clients;

namespace bianokxnew
{
    /// <summary>
    /// Pairs a position that could not be cleared with the reason shown for it.
    /// </summary>
    internal sealed record AccountClearIssue(VenueContractPosition Position, string Reason)
    {
        /// <summary>
        /// True for a position that got no order this time: one refused before sending, or one
        /// held back while an earlier close is still unchecked.
        /// </summary>
        internal static bool IsSkippedOrUntested(string reason) => reason.Contains("未发单") || reason.Contains("上笔");
    }
}
