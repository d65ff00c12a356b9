using System.Windows;

namespace SelneVo;

public partial class App : Application
{
}
