/*
 * Code-behind for an Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace AgentOfGitra.Views;

public partial class BranchListView : UserControl
{
    public BranchListView()
    {
        // Builds the child controls declared in the paired XAML markup.
        InitializeComponent();
    }
}
