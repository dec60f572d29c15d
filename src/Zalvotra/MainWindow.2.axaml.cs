using Avalonia.Controls;

namespace Zalvotra;

public partial class MainWindow : Window {
    
}
