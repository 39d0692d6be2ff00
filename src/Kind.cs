namespace Leash;

// Вид поводка: индекс четырёхместных массивов Plugin, Item.Specs и Rope.materials.
internal enum Kind { Rope, Strap, Chain, Lasso, Chains = Lasso }
