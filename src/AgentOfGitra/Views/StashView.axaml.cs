/*
 * Code-behind for the stash view; the constructor only loads its markup layout.
 */
using Avalonia.Controls;

namespace AgentOfGitra.Views;

public partial class StashView : UserControl
{
    public StashView() => InitializeComponent();
}
