using System.Threading.Tasks;

namespace Evrovia.Windows;

public partial class MainWindow
{
}
