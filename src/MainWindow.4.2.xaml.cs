using System.Windows;
using System.Windows.Controls;

namespace Evrovia.Windows;

public partial class MainWindow
{
}
