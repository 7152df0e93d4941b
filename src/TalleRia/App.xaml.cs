using System.Windows;

namespace TalleRia;

public partial class App : System.Windows.Application
{
}
