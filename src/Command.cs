namespace Leash;

// Команда питомцу, в порядке колеса CommandKey; Follow — то же, что Heel, Stand — старший хранимый (Guard).
internal enum Command { Heel, Stay, Guard, Attack, Whistle, Follow = Heel, Stand = Guard }
