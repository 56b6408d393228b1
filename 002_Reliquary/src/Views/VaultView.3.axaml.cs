using Avalonia.Controls;

namespace Reliquary.Views;

public partial class VaultView : UserControl
{
}
