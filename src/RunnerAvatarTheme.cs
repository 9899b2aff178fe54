/// <summary>
/// Names 32 avatar themes; with no explicit values, each maps to its position, counting from Runner
/// = 0.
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
    PotMonster,
    ColoredCollectable
}
