// The compiler library's shared types (LiquidClass, Util, Files, Reader, SQLite, Microcode...) are
// used throughout without a using of their own. Random is the library's (Program.Random.Range);
// the BASIC interpreter's System.Random is written out in full.
global using LiquidCompiler;
global using Random = LiquidCompiler.Random;
