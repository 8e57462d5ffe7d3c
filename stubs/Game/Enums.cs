// Stand-in for the game's enums CauseOfDeath, Language, LevelType and PlatformType (the game can't be had here): only what the plug-in calls.
public enum CauseOfDeath { Other, Drowned, Exploded, Beamed, Spiked, Crushed, killByChain }

public enum Language { English, German, French, Spanish, Italian, Portuguese, Russian, Polish, Japanese, Korean, Chinese, Turkish }

public enum LevelType { grass, snow, space }

public enum PlatformType { grass = 0, snow = 1, slime = 2, Ice = 3, space = 4 }
