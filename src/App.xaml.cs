using System.Windows;

namespace bianokxnew
{
    public partial class App : Application
    {
    }
}
