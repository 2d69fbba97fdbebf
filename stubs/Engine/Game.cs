// Stand-in for the host game's own types that the plug-in reads and patches.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername;
        public ulong actualClientId;
        public bool isPlayerControlled, isPlayerDead, isInsideFactory;
    }
}

public class EnemyAI : NetworkBehaviour
{
    public bool isEnemyDead, isOutside;
}

public class MaskedPlayerEnemy : EnemyAI
{
    public PlayerControllerB mimickingPlayer;
}

public class SelectableLevel
{
    public string PlanetName;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts;
    public SelectableLevel currentLevel;

    // Harmony patches it, so it must stay a call of its own.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave() => Console.WriteLine("The ship leaves.");
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;

    /// <summary>
    /// Like ShipLeave, this only prints a line in the stub, whereas the game's method despawns the
    /// round's items.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnPropsAtEndOfRound() => Console.WriteLine("Props despawn at the end of the round.");
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
}
