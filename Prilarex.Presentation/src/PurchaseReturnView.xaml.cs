/*
 * Code-behind for the purchase return screen; it only loads its markup.
 */
using Avalonia.Controls;

namespace Prilarex.Presentation;

public partial class PurchaseReturnView : UserControl
{
  public PurchaseReturnView()
  {
    InitializeComponent();
  }
}
