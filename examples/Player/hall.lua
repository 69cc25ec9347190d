-- An example script for the Player's Hall module.
local greeting = "hello from the Hall"
return greeting, 6 * 7, _VERSION
