/*
 * Code-behind for a user control that only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace LORSANIX
{
    /// <summary>
    /// SolriVoLogo.xaml の相互作用ロジック
    /// </summary>
    public partial class SolriVoLogo : UserControl
    {
        public SolriVoLogo()
        {
            this.InitializeComponent();
        }
    }
}
