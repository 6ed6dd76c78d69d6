/*
 * Declares the rune names and the four kinds of stone.
 */
namespace StandingStonesOfValheim;

internal enum Rune { Tiwaz, Mannaz, Othala, Ingwaz, Eihwaz, Hagalaz, Berkano, Isa, Algiz, Thurisaz, Sowilo, Ansuz, Fehu, Kenaz, Uruz, Laguz }

internal enum StoneKind { Path, Always, Cost, Daily }
