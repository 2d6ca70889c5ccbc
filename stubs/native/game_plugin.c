/* Stand-in for the game's native module game_plugin.dll (these machines run
   Linux, so it is an ELF shared object under that file name). It only holds the
   two vtables the game's club and record objects point to: the plug-in finds
   those objects by a first word lying inside this module's mapped range. */
const unsigned long long club_vtable[8] = { 0x101, 0x102, 0x103, 0x104, 0x105, 0x106, 0x107, 0x108 };
const unsigned long long record_vtable[8] = { 0x201, 0x202, 0x203, 0x204, 0x205, 0x206, 0x207, 0x208 };
