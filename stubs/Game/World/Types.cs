// Stand-in for the game's buildings, stations and world objects: declarations only here; the members live in the
// other files of this folder. The game itself can't be had here.
using UnityEngine;

public partial class Container : MonoBehaviour { }
public partial class Door : MonoBehaviour { }
public partial class Bed : MonoBehaviour { }
public partial class Smelter : MonoBehaviour { }
public partial class Windmill : MonoBehaviour { }
public partial class Fermenter : MonoBehaviour { }
public partial class CookingStation : MonoBehaviour { }
public partial class CraftingStation : MonoBehaviour { }
public partial class StationExtension : MonoBehaviour { }
public partial class Fireplace : MonoBehaviour { }
public partial class Smoke : MonoBehaviour { }
public partial class SmokeSpawner : MonoBehaviour { }
public partial class ItemStand : MonoBehaviour { }
public partial class Piece : MonoBehaviour { }
public partial class PieceTable : MonoBehaviour { }
public partial class WearNTear : MonoBehaviour { }
public partial class PrivateArea : MonoBehaviour { }
public partial class Feast : MonoBehaviour { }
public partial class Plant : MonoBehaviour { }
public partial class Pickable : MonoBehaviour { }
public partial class MineRock5 : MonoBehaviour { }
public partial class TreeBase : MonoBehaviour { }
public partial class TreeLog : MonoBehaviour { }
public partial class TombStone : MonoBehaviour { }
public partial class Vagon : MonoBehaviour { }
public partial class Ship : MonoBehaviour { }
