// Stand-in for the game's creatures, items, combat and effects: declarations only here; the members live in the
// other files of this folder. The game itself can't be had here.
using UnityEngine;

public partial class Character : MonoBehaviour { }
public partial class Humanoid : Character { }
public partial class Player : Humanoid { }
public partial class ItemDrop : MonoBehaviour { public partial class ItemData { public partial class SharedData { } } }
public partial class Inventory { }
public partial class Attack { }
public partial class Projectile : MonoBehaviour { }
public partial class HitData { }
public partial class Skills : MonoBehaviour { }
public partial class SEMan { }
public partial class StatusEffect : ScriptableObject { }
public partial class SE_Demister : StatusEffect { }
public partial class SE_Shield : StatusEffect { }
public partial class CharacterDrop : MonoBehaviour { }
public partial class DropTable { }
public partial class Ragdoll : MonoBehaviour { }
public partial class Tameable : MonoBehaviour { }
public partial class BaseAI : MonoBehaviour { }
public partial class MonsterAI : BaseAI { }
public partial class AnimalAI : BaseAI { }
public partial class Pathfinding : MonoBehaviour { }
public partial class Aoe : MonoBehaviour { }
public partial class SpawnAbility : MonoBehaviour { }
public partial class ObjectDB : MonoBehaviour { }
public partial class Recipe : ScriptableObject { }
public partial class EffectList { }
public partial class VisEquipment : MonoBehaviour { }
public partial class ParticleIntensityScaler : MonoBehaviour { }
public partial class Demister : MonoBehaviour { }
public partial class ImpactEffect : MonoBehaviour { }
public partial class DropOnDestroyed : MonoBehaviour { }
public partial class PickableItem : MonoBehaviour { }
public partial class Trader : MonoBehaviour { }
public partial class TerrainOp : MonoBehaviour { }
public partial class Heightmap : MonoBehaviour { }
