using System.Windows.Controls;

namespace ObriZa;

public static class UiRefresh
{
    /// <summary>Re-reads every bound row, so changed item values show without a rebind.</summary>
    public static void Refresh(ListView list) => list.Items.Refresh();
}
