/*
 * Avalonia user control whose constructor loads its markup-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace AgentOfGitra.Views
{
    public sealed partial class CommitDetailView : UserControl
    {
        public CommitDetailView()
        {
            InitializeComponent();
        }
    }
}
