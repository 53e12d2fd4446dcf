using System.Text;
using System.Text.Json.Nodes;
using System.Windows;

namespace Evrovia.Windows;

public partial class MainWindow
{
}
