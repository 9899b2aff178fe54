using ElReto.Backend;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using Unity.Collections;
using Unity.Netcode;
using Color = UnityEngine.Color;

/// <summary>
/// Enums serialize by underlying integer value, so reordering or inserting members changes what
/// stored or sent values mean.
/// </summary>
public enum ArithmeticOperationKind
{
    Suma,
    Resta,
    Multiplicacion,
    Division,
    Combinada
}

[System.Serializable]
public struct ArithmeticProblem
{
    public string expression;
    /// <summary>
    /// The answer is a long, so products and combined results have room beyond the int range.
    /// </summary>
    public long answer;
    public ArithmeticOperationKind kind;
    public int round;
    public int questionIndex;
}

/// <summary>
/// New looks should be appended at the end so existing integer values keep their meaning.
/// </summary>
public enum RunnerAvatarTheme
{
    Runner,
    Ninja,
    Knight,
    Pirate,
    Astronaut,
    Cowboy,
    Samurai,
    Mummy,
    Skeleton,
    Panda,
    Bear,
    Fox,
    Penguin,
    Dino,
    Chicken,
    Cat,
    Bunny,
    Football,
    Soccer,
    Basketball,
    Banana,
    Fries,
    Burger,
    Cactus,
    Wizard,
    Alien,
    Robot,
    Gold,
    Ice,
    Neon,
    PotMonster
}
