/*
 * Code-behind for a user control that binds an IQProductInfo through its DataContext, starting
 * with a new instance and replacing it when the property is assigned.
 */
using System.Windows;
using System.Windows.Controls;

namespace IQTool
{
    /// <summary>
    /// Interaction logic for IQProductInfoControl.xaml
    /// </summary>
    public partial class IQProductInfoControl : UserControl
    {

        public IQProductInfoControl()
        {
            InitializeComponent();
            this.DataContext = new IQProductInfo();
        }

        public IQProductInfo IQProductInfo
        {
            set
            {
                // Null is ignored, so the current object stays bound.
                if (value == null) return;
                this.DataContext = value;
                ((IQProductInfo)this.DataContext).UpdateView();
            }
            get { return (IQProductInfo)this.DataContext; }
        }

    }
}
