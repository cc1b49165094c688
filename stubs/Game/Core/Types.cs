// Stand-in for the game's networking, game core and interface: declarations only here; the members live in the
// other files of this folder. The game itself can't be had here.
using UnityEngine;

public partial class ZNet : MonoBehaviour { }
public partial class ZNetPeer { }
public partial class ZNetScene : MonoBehaviour { }
public partial class ZNetView : MonoBehaviour { }
public partial class ZDO { }
public partial class ZDOMan { }
public partial class ZPackage { }
public partial class ZRoutedRpc { }
public partial class ZRpc { }
public partial class ZInput { }
public partial class Game : MonoBehaviour { }
public partial class GameCamera : MonoBehaviour { }
public partial class Minimap : MonoBehaviour { }
public partial class Hud : MonoBehaviour { }
public partial class MessageHud : MonoBehaviour { }
public partial class EnemyHud : MonoBehaviour { }
public partial class GuiBar : MonoBehaviour { }
public partial class InventoryGui : MonoBehaviour { }
public partial class InventoryGrid : MonoBehaviour { }
public partial class InventoryElement : MonoBehaviour { }
public partial class BuildUi : MonoBehaviour { }
public partial class BuildUiPieceButton : MonoBehaviour { }
public partial class TabHandler : MonoBehaviour { }
public partial class KeyHints : MonoBehaviour { }
public partial class Terminal : MonoBehaviour { }
