/*
 * Gives integer IDs to (type, key) pairs for classes, stubs, virtual methods and reserved
 * functions. Asking for an existing pair again returns its first ID. Member aliases are keyed as
 * "classTag|tag" and register their class alias first. Classes are looked up in the shared
 * SymbolTable.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LiquidCompiler.Echoes
{
    public class Alias
    {
        public int Type { get; set; } // 1: class 2: type 3: stub 4: virtual method 5: reserved function
        public string Key { get; set; }
        public int Value { get; set; }
        public int ExtraData { get; set; }
    }

    public class AliasTable
    {
        private List<Alias> aliases = new List<Alias>();
        private SymbolTable symbolTable;
        /// <summary>
        /// Only newAlias adds entries, and it increments this counter each time, so it always
        /// equals aliases.Count and each alias's Value equals its list index.
        /// </summary>
        private int aliasCount = 0;

        public int Count
        {
            get { return aliases.Count; }
        }

        public AliasTable(SymbolTable symbolTable)
        {
            this.symbolTable = symbolTable;
        }

        public void Clear()
        {
            aliases.Clear();
            aliasCount = 0;
        }

        private int newAlias(int type, string key, int extraData = 0)
        {
            // This is a linear search over every alias; a repeated (type, key) pair returns the
            // existing ID instead of adding a duplicate.
            Alias alias = aliases.FirstOrDefault(x => x.Type == type && x.Key == key);
            if (alias != null)
            {
                return alias.Value;
            }

            alias = new Alias()
            {
                Type = type,
                Key = key,
                Value = aliasCount,
                ExtraData = extraData
            };

            aliases.Add(alias);
            aliasCount++;

            return aliasCount - 1;
        }

        /// <summary>
        /// The id is used directly as a list index; this lookup depends on Value matching the
        /// index.
        /// </summary>
        public Alias this[int id]
        {
            get { return aliases[id]; }
        }

        public int NewClassAlias(string tag)
        {
            // An empty tag returns 0 without registering any alias.
            if (tag == "")
            {
                return 0;
            }

            LiquidClass classID = symbolTable.FindClass(tag);
            // Unknown classes throw. Other negative IDs return 0 and get no alias entry.
            if (classID == LiquidClass.Null)
            {
                throw new Exception("Can't create alias for class " + tag);
            }
            else if (classID < 0)
            {
                return 0;
            }
            else
            {
                // Custom types get alias type 2 and other classes type 1. ExtraData keeps the
                // class ID.
                int type = symbolTable.IsCustomType(classID) ? 2 : 1;
                return newAlias(type, tag, (int)classID);
            }
        }

        public int NewStubAlias(string classTag, string tag)
        {
            // The returned ID is discarded. The call puts the class alias before the member alias
            // and throws if the class is unknown.
            this.NewClassAlias(classTag);
            return newAlias(3, classTag + "|" + tag);
        }

        public int NewVirtualMethodAlias(string classTag, string tag)
        {
            this.NewClassAlias(classTag);
            return newAlias(4, classTag + "|" + tag);
        }

        public int NewReservedFunctionAlias(string classTag, string tag)
        {
            this.NewClassAlias(classTag);
            return newAlias(5, classTag + "|" + tag);
        }
    }
}
