/*
 * Builds a flat list of ints that encodes pCode instructions: each opcode is stored as its enum
 * value, followed by its operand words. The helper methods take a LiquidClass and pick the opcode
 * variant for it. Color, Int, Short, Byte, Bool and usually Path and String go through the
 * A-register opcodes, Long through the Q/C opcodes, Float and Double through the D opcodes, and
 * unlisted classes through variants such as PushA0Obj, Copy or Free. Every helper ends in Emit
 * appending to the list. Poke, the indexer, Insert and Append patch or splice code that has
 * already been built. The lexer is used to intern the empty string and is passed on to copies.
 */
using System.Collections.Generic;

namespace LiquidCompiler.Echoes
{
    public class CodeBucket
    {
        /// <summary>
        /// Opcodes and operands are mixed as plain ints with no markers between instructions, so a
        /// position only has meaning to a caller that knows the layout of each instruction.
        /// </summary>
        private List<int> bucket = new List<int>();
        private Lexer     lexer;

        public CodeBucket(Lexer lexer)
        {
            this.lexer = lexer;
        }

        /// <summary>
        /// Returns the live list, not a copy, so adding to or changing it changes this bucket
        /// directly.
        /// </summary>
        public List<int> Bucket => bucket;
        public int       Count  => bucket.Count;
        /// <summary>
        /// Returns the most recent word written, which may be an operand and not an opcode; on an
        /// empty bucket the index is -1 and List throws ArgumentOutOfRangeException.
        /// </summary>
        public int       Last   => bucket[bucket.Count - 1];

        /// <summary>
        /// The id is a plain list index into the word stream, so it must lie in 0..Count-1; the
        /// setter overwrites a word and never grows the list.
        /// </summary>
        public int this[int id]
        {
            get => bucket[id];
            set => bucket[id] = value;
        }

        public void Clear()
        {
            bucket.Clear();
        }

        /// <summary>
        /// The new bucket gets its own List holding the same ints and shares the lexer, so later
        /// emits or clears on either bucket do not affect the other.
        /// </summary>
        public CodeBucket Copy()
        {
            CodeBucket copy = new CodeBucket(lexer);
            copy.bucket = new List<int>(bucket);
            return copy;
        }

        /// <summary>
        /// Points this bucket at the other bucket's list instead of copying it, and drops this
        /// bucket's previous words. From then on both buckets see each other's emits, pokes and
        /// clears; Set(other.Copy()) gives an independent list instead.
        /// </summary>
        public void Set(CodeBucket codeBucket)
        {
            bucket = codeBucket.bucket;
        }

        /// <summary>
        /// Overwrites one word in place, the same as the indexer setter; the address must already
        /// exist, because List assignment does not append.
        /// </summary>
        public void Poke(int address, int value)
        {
            bucket[address] = value;
        }

        /// <summary>
        /// Appends a raw word with no opcode in front of it, for operands or data written
        /// separately from Emit.
        /// </summary>
        public void Data(int data)
        {
            bucket.Add(data);
        }

        /// <summary>
        /// Writes the opcode and then each operand in order, so Emit(pCode.QConstC0, a, b) adds
        /// three words and Emit(pCode.LoadA0) adds one. A null operand throws
        /// InvalidOperationException from .Value after the opcode and any earlier operands have
        /// already been added.
        /// </summary>
        public void Emit(pCode opcode, params int?[] operands)
        {
            bucket.Add((int) opcode);
            foreach (int? operand in operands) bucket.Add(operand.Value);
        }

        /// <summary>
        /// Puts one opcode word at pos and shifts every word at or after pos one place to the
        /// right; pos 0 prepends. Any address recorded earlier for a shifted word is now one too
        /// low.
        /// </summary>
        public void Insert(pCode opcode, int pos = 0)
        {
            bucket.Insert(pos++, (int) opcode);
        }

        /// <summary>
        /// Splices the other bucket's words in at pos and advances pos after each one, which keeps
        /// their order: inserting [7, 8] at 0 into [1] gives [7, 8, 1]. Addresses after pos move up
        /// by the other bucket's Count.
        /// </summary>
        public void Insert(CodeBucket codeBucket, int pos = 0)
        {
            foreach (int i in codeBucket.Bucket) bucket.Insert(pos++, i);
        }

        /// <summary>
        /// Adds the other bucket's words at the end. The source is only read, not cleared, so the
        /// same words can be appended to more than one bucket.
        /// </summary>
        public void Append(CodeBucket codeBucket)
        {
            foreach (int i in codeBucket.Bucket) bucket.Add(i);
        }

        /// <summary>
        /// Emits a zero of the given class, and the number of words depends on the class. The
        /// 32-bit classes write one 0 operand; Long and Double write the two words from splitting
        /// zero; Float writes one word; Path and String write the value UniqueString returns for
        /// the empty string. Unlisted classes fall back to the one-word integer form instead of
        /// throwing.
        /// </summary>
        public void ConstZeroRegister0(LiquidClass liquidClass)
        {
            switch (liquidClass)
            {
                case LiquidClass.Color:
                case LiquidClass.Int:
                case LiquidClass.Short:
                case LiquidClass.Byte:
                case LiquidClass.Bool:
                    Emit(pCode.ConstA0, 0);
                    break;
                case LiquidClass.Long:
                    // Long2Int splits the 64-bit value into two ints, and Item1 is written first,
                    // so three words are emitted in all.
                    Emit(pCode.QConstC0, Util.Long2Int(0L).Item1, Util.Long2Int(0L).Item2);
                    break;
                case LiquidClass.Float:
                    // Unlike ConstOneRegister0, which passes 1f through Util.Float2Int, this
                    // writes the int 0 directly as the single operand.
                    Emit(pCode.DConstD0Float, 0);
                    break;
                case LiquidClass.Double:
                    Emit(pCode.DConstD0, Util.Double2Int(0d).Item1, Util.Double2Int(0d).Item2);
                    break;
                case LiquidClass.Path:
                case LiquidClass.String:
                    // Strings are referenced through the lexer's UniqueString result and not by
                    // their characters, so the empty string takes a single operand word.
                    Emit(pCode.WConstA0, lexer.UniqueString(""));
                    break;
                default:
                    Emit(pCode.ConstA0, 0);
                    break;
            }
        }

        /// <summary>
        /// Same layout as ConstZeroRegister0 but for the value one. Color, Path, String and every
        /// unlisted class throw a CompilerException, so callers must only pass numeric classes or
        /// Bool.
        /// </summary>
        public void ConstOneRegister0(LiquidClass liquidClass)
        {
            switch (liquidClass)
            {
                case LiquidClass.Int:
                case LiquidClass.Short:
                case LiquidClass.Byte:
                case LiquidClass.Bool:
                    Emit(pCode.ConstA0, 1);
                    break;
                case LiquidClass.Long:
                    Emit(pCode.QConstC0, Util.Long2Int(1L).Item1, Util.Long2Int(1L).Item2);
                    break;
                case LiquidClass.Float:
                    Emit(pCode.DConstD0Float, Util.Float2Int(1f));
                    break;
                case LiquidClass.Double:
                    Emit(pCode.DConstD0, Util.Double2Int(1d).Item1, Util.Double2Int(1d).Item2);
                    break;
                default:
                    throw new CompilerException("Valid constant expected");
            }
        }

        /// <summary>
        /// Emits a literal that has already been split into data and extraData, and returns the
        /// class the loaded value should be treated as. extraData is only written for two-word
        /// classes. When liquidClass equals hint, the literal is emitted as it is. Otherwise hint
        /// selects a table in which Int, Short and Byte literals are converted at compile time to
        /// the wider hinted form. Bool reaches a throw on every path. Color is accepted only when
        /// it equals hint, or when hint is not Long, Float or Double.
        /// </summary>
        public LiquidClass ConstRegister0(LiquidClass liquidClass, int data, int extraData, LiquidClass hint)
        {
            if (liquidClass == hint)
            {
                switch (liquidClass)
                {
                    case LiquidClass.Color:
                    case LiquidClass.Int:
                    case LiquidClass.Short:
                    case LiquidClass.Byte:
                        Emit(pCode.ConstA0, data);
                        return liquidClass;
                    case LiquidClass.Long:
                        Emit(pCode.QConstC0, data, extraData);
                        return LiquidClass.Long;
                    case LiquidClass.Float:
                        Emit(pCode.DConstD0Float, data);
                        return LiquidClass.Float;
                    case LiquidClass.Double:
                        Emit(pCode.DConstD0, data, extraData);
                        return LiquidClass.Double;
                    case LiquidClass.Path:
                    case LiquidClass.String:
                        Emit(pCode.WConstA0, data);
                        return liquidClass;
                    default:
                        throw new CompilerException("Valid constant expected");
                }
            }

            switch (hint)
            {
                // With hint Long, an Int literal such as 5 is split by Long2Int into two words and
                // reported as Long, so three words are emitted.
                case LiquidClass.Long:
                    switch (liquidClass)
                    {
                        case LiquidClass.Int:
                        case LiquidClass.Short:
                        case LiquidClass.Byte:
                            // An int widened to long is split by Util.Long2Int, so negative values
                            // keep their sign in the second word.
                            Emit(pCode.QConstC0, Util.Long2Int((long) data).Item1, Util.Long2Int((long) data).Item2);
                            return LiquidClass.Long;
                        case LiquidClass.Long:
                            Emit(pCode.QConstC0, data, extraData);
                            return LiquidClass.Long;
                        // A class that is not Int-like is emitted in its own form under this hint,
                        // and the returned class is its own class, not the hint.
                        case LiquidClass.Float:
                            Emit(pCode.DConstD0Float, data);
                            return LiquidClass.Float;
                        case LiquidClass.Double:
                            Emit(pCode.DConstD0, data, extraData);
                            return LiquidClass.Double;
                        case LiquidClass.Path:
                        case LiquidClass.String:
                            Emit(pCode.WConstA0, data);
                            return liquidClass;
                        default:
                            throw new CompilerException("Valid constant expected");
                    }
                case LiquidClass.Float:
                    switch (liquidClass)
                    {
                        case LiquidClass.Int:
                        case LiquidClass.Short:
                        case LiquidClass.Byte:
                            // With hint Float, an Int literal such as 3 is passed through
                            // Util.Float2Int, which produces the one operand word, and the result
                            // is Float.
                            Emit(pCode.DConstD0Float, Util.Float2Int(data));
                            return LiquidClass.Float;
                        // A Long literal is not narrowed to the Float hint: it keeps both words
                        // and reports Long.
                        case LiquidClass.Long:
                            Emit(pCode.QConstC0, data, extraData);
                            return LiquidClass.Long;
                        case LiquidClass.Float:
                            Emit(pCode.DConstD0Float, data);
                            return LiquidClass.Float;
                        case LiquidClass.Double:
                            Emit(pCode.DConstD0, data, extraData);
                            return LiquidClass.Double;
                        case LiquidClass.Path:
                        case LiquidClass.String:
                            Emit(pCode.WConstA0, data);
                            return liquidClass;
                        default:
                            throw new CompilerException("Valid constant expected");
                    }
                case LiquidClass.Double:
                    switch (liquidClass)
                    {
                        case LiquidClass.Int:
                        case LiquidClass.Short:
                        case LiquidClass.Byte:
                            // With hint Double, data 3 is converted by Double2Int(3) into two
                            // words, so three words are emitted and the result is Double.
                            Emit(pCode.DConstD0, Util.Double2Int(data).Item1, Util.Double2Int(data).Item2);
                            return LiquidClass.Double;
                        case LiquidClass.Long:
                            // The Long literal is first rebuilt from its two words with Int2Long,
                            // then converted to double and split again. The emitted bits are
                            // therefore the double form of the value, not the long form.
                            long l = Util.Int2Long(data, extraData);
                            Emit(pCode.DConstD0, Util.Double2Int(l).Item1, Util.Double2Int(l).Item2);
                            return LiquidClass.Double;
                        // The Float literal keeps its one-word DConstD0Float form but is reported
                        // as Double, while in the Float-hint table the same emit reports Float.
                        case LiquidClass.Float:
                            Emit(pCode.DConstD0Float, data);
                            return LiquidClass.Double;
                        case LiquidClass.Double:
                            Emit(pCode.DConstD0, data, extraData);
                            return LiquidClass.Double;
                        case LiquidClass.Path:
                        case LiquidClass.String:
                            Emit(pCode.WConstA0, data);
                            return liquidClass;
                        default:
                            throw new CompilerException("Valid constant expected");
                    }
                default:
                    // With any other hint, Int, Short and Byte are all reported as Int, and Float
                    // is reported as Double even though it is emitted in the one-word Float form.
                    switch (liquidClass)
                    {
                        case LiquidClass.Int:
                        case LiquidClass.Short:
                        case LiquidClass.Byte:
                            Emit(pCode.ConstA0, data);
                            return LiquidClass.Int;
                        case LiquidClass.Long:
                            Emit(pCode.QConstC0, data, extraData);
                            return LiquidClass.Long;
                        case LiquidClass.Float:
                            Emit(pCode.DConstD0Float, data);
                            return LiquidClass.Double;
                        case LiquidClass.Double:
                            Emit(pCode.DConstD0, data, extraData);
                            return LiquidClass.Double;
                        case LiquidClass.Path:
                        case LiquidClass.String:
                            Emit(pCode.WConstA0, data);
                            return liquidClass;
                        case LiquidClass.Color:
                            Emit(pCode.ConstA0, data);
                            return LiquidClass.Color;
                        default:
                            throw new CompilerException("Valid constant expected");
                    }
            }
        }

        /// <summary>
        /// Emits the load for a value of liquidClass, widened where hint asks, and returns the
        /// class of the loaded value. Int, Short and Byte use QLoadC0Int under hint Long and
        /// DLoadD0Int under hint Float or Double. Long under hint Float or Double uses DLoadD0Int64
        /// and reports Double. Bool, Color, Path and String ignore the hint. Path and String are
        /// followed by WCloneA0 and unlisted classes by Copy, and the single-argument overload
        /// emits neither.
        /// </summary>
        public LiquidClass LoadRegister0(LiquidClass liquidClass, LiquidClass hint)
        {
            switch (hint)
            {
                case LiquidClass.Long:
                    switch (liquidClass)
                    {
                        // Bool is loaded through LoadA0 under every hint and keeps its class.
                        case LiquidClass.Bool:
                            Emit(pCode.LoadA0);
                            return LiquidClass.Bool;
                        case LiquidClass.Int:
                        case LiquidClass.Short:
                        case LiquidClass.Byte:
                            Emit(pCode.QLoadC0Int);
                            return LiquidClass.Long;
                        case LiquidClass.Long:
                            Emit(pCode.QLoadC0);
                            return LiquidClass.Long;
                        // Float is not widened under hint Long; it loads as Float and reports
                        // Float.
                        case LiquidClass.Float:
                            Emit(pCode.DLoadD0Float);
                            return LiquidClass.Float;
                        case LiquidClass.Double:
                            Emit(pCode.DLoadD0);
                            return LiquidClass.Double;
                        case LiquidClass.Path:
                        case LiquidClass.String:
                            Emit(pCode.LoadA0);
                            // The clone follows the load, so the string or path reached through
                            // this load is a second instance and not the stored one; without it,
                            // the later WAssign or WFree would act on the stored value.
                            Emit(pCode.WCloneA0);
                            return liquidClass;
                        case LiquidClass.Color:
                            Emit(pCode.LoadA0);
                            return LiquidClass.Color;
                        default:
                            Emit(pCode.LoadA0);
                            // Classes without their own case get Copy after LoadA0, in every hint
                            // branch.
                            Emit(pCode.Copy);
                            return liquidClass;
                    }
                case LiquidClass.Float:
                    switch (liquidClass)
                    {
                        case LiquidClass.Bool:
                            Emit(pCode.LoadA0);
                            return LiquidClass.Bool;
                        case LiquidClass.Int:
                        case LiquidClass.Short:
                        case LiquidClass.Byte:
                            // Under hint Float an Int-like value reports Float; the same
                            // DLoadD0Int opcode under hint Double reports Double.
                            Emit(pCode.DLoadD0Int);
                            return LiquidClass.Float;
                        case LiquidClass.Long:
                            // A Long under hint Float is reported as Double, not Float.
                            Emit(pCode.DLoadD0Int64);
                            return LiquidClass.Double;
                        case LiquidClass.Float:
                            Emit(pCode.DLoadD0Float);
                            return LiquidClass.Float;
                        case LiquidClass.Double:
                            Emit(pCode.DLoadD0);
                            return LiquidClass.Double;
                        case LiquidClass.Path:
                        case LiquidClass.String:
                            Emit(pCode.LoadA0);
                            Emit(pCode.WCloneA0);
                            return liquidClass;
                        case LiquidClass.Color:
                            Emit(pCode.LoadA0);
                            return LiquidClass.Color;
                        default:
                            Emit(pCode.LoadA0);
                            Emit(pCode.Copy);
                            return liquidClass;
                    }
                case LiquidClass.Double:
                    switch (liquidClass)
                    {
                        case LiquidClass.Bool:
                            Emit(pCode.LoadA0);
                            return LiquidClass.Bool;
                        case LiquidClass.Int:
                        case LiquidClass.Short:
                        case LiquidClass.Byte:
                            Emit(pCode.DLoadD0Int);
                            return LiquidClass.Double;
                        case LiquidClass.Long:
                            Emit(pCode.DLoadD0Int64);
                            return LiquidClass.Double;
                        case LiquidClass.Float:
                            // Same DLoadD0Float opcode as an unhinted Float load; only the
                            // reported class changes, to Double.
                            Emit(pCode.DLoadD0Float);
                            return LiquidClass.Double;
                        case LiquidClass.Double:
                            Emit(pCode.DLoadD0);
                            return LiquidClass.Double;
                        case LiquidClass.Path:
                        case LiquidClass.String:
                            Emit(pCode.LoadA0);
                            Emit(pCode.WCloneA0);
                            return liquidClass;
                        case LiquidClass.Color:
                            Emit(pCode.LoadA0);
                            return LiquidClass.Color;
                        default:
                            Emit(pCode.LoadA0);
                            Emit(pCode.Copy);
                            return liquidClass;
                    }
                default:
                    switch (liquidClass)
                    {
                        case LiquidClass.Color:
                        case LiquidClass.Int:
                        case LiquidClass.Short:
                        case LiquidClass.Byte:
                        case LiquidClass.Bool:
                            Emit(pCode.LoadA0);
                            return liquidClass;
                        case LiquidClass.Long:
                            Emit(pCode.QLoadC0);
                            return LiquidClass.Long;
                        case LiquidClass.Float:
                            Emit(pCode.DLoadD0Float);
                            return LiquidClass.Float;
                        case LiquidClass.Double:
                            Emit(pCode.DLoadD0);
                            return LiquidClass.Double;
                        case LiquidClass.Path:
                        case LiquidClass.String:
                            Emit(pCode.LoadA0);
                            Emit(pCode.WCloneA0);
                            return liquidClass;
                        default:
                            Emit(pCode.LoadA0);
                            Emit(pCode.Copy);
                            return liquidClass;
                    }
            }
        }

        /// <summary>
        /// Plain load with no widening and no clone or copy step. Path and String share LoadA0 with
        /// the integer classes, and unlisted classes also get only LoadA0.
        /// </summary>
        public void LoadRegister0(LiquidClass liquidClass)
        {
            switch (liquidClass)
            {
                case LiquidClass.Color:
                case LiquidClass.Path:
                case LiquidClass.String:
                case LiquidClass.Int:
                case LiquidClass.Short:
                case LiquidClass.Byte:
                case LiquidClass.Bool:
                    Emit(pCode.LoadA0);
                    break;
                case LiquidClass.Long:
                    Emit(pCode.QLoadC0);
                    break;
                case LiquidClass.Float:
                    Emit(pCode.DLoadD0Float);
                    break;
                case LiquidClass.Double:
                    Emit(pCode.DLoadD0);
                    break;
                default:
                    Emit(pCode.LoadA0);
                    break;
            }
        }

        /// <summary>
        /// Register-1 counterpart of LoadRegister0(LiquidClass), with the same grouping of classes.
        /// </summary>
        public void LoadRegister1(LiquidClass liquidClass)
        {
            switch (liquidClass)
            {
                case LiquidClass.Color:
                case LiquidClass.Path:
                case LiquidClass.String:
                case LiquidClass.Int:
                case LiquidClass.Short:
                case LiquidClass.Byte:
                case LiquidClass.Bool:
                    Emit(pCode.LoadA1);
                    break;
                case LiquidClass.Long:
                    Emit(pCode.QLoadC1);
                    break;
                case LiquidClass.Float:
                    Emit(pCode.DLoadD1Float);
                    break;
                case LiquidClass.Double:
                    Emit(pCode.DLoadD1);
                    break;
                default:
                    Emit(pCode.LoadA1);
                    break;
            }
        }

        /// <summary>
        /// Float and Double share MoveD0D1, so the move opcode does not distinguish the two widths.
        /// </summary>
        public void MoveRegister01(LiquidClass liquidClass)
        {
            switch (liquidClass)
            {
                case LiquidClass.Color:
                case LiquidClass.Path:
                case LiquidClass.String:
                case LiquidClass.Int:
                case LiquidClass.Short:
                case LiquidClass.Byte:
                case LiquidClass.Bool:
                    Emit(pCode.MoveA0A1);
                    break;
                case LiquidClass.Long:
                    Emit(pCode.MoveC0C1);
                    break;
                case LiquidClass.Double: // Fall through
                case LiquidClass.Float:
                    Emit(pCode.MoveD0D1);
                    break;
                default:
                    Emit(pCode.MoveA0A1);
                    break;
            }
        }

        /// <summary>
        /// Same grouping as MoveRegister01, using the opcodes named in the opposite order.
        /// </summary>
        public void MoveRegister10(LiquidClass liquidClass)
        {
            switch (liquidClass)
            {
                case LiquidClass.Color:
                case LiquidClass.Path:
                case LiquidClass.String:
                case LiquidClass.Int:
                case LiquidClass.Short:
                case LiquidClass.Byte:
                case LiquidClass.Bool:
                    Emit(pCode.MoveA1A0);
                    break;
                case LiquidClass.Long:
                    Emit(pCode.MoveC1C0);
                    break;
                case LiquidClass.Double: // Fall through
                case LiquidClass.Float:
                    Emit(pCode.MoveD1D0);
                    break;
                default:
                    Emit(pCode.MoveA1A0);
                    break;
            }
        }

        /// <summary>
        /// Unlisted classes use PushA0Obj, a separate opcode from the PushA0 used by the scalar,
        /// Path and String classes.
        /// </summary>
        public void PushRegister0(LiquidClass liquidClass)
        {
            switch (liquidClass)
            {
                case LiquidClass.Color:
                case LiquidClass.Path:
                case LiquidClass.String:
                case LiquidClass.Int:
                case LiquidClass.Short:
                case LiquidClass.Byte:
                case LiquidClass.Bool:
                    Emit(pCode.PushA0);
                    break;
                case LiquidClass.Long:
                    Emit(pCode.QPushC0);
                    break;
                case LiquidClass.Float:
                    Emit(pCode.DPushD0Float);
                    break;
                case LiquidClass.Double:
                    Emit(pCode.DPushD0);
                    break;
                default:
                    Emit(pCode.PushA0Obj);
                    break;
            }
        }

        /// <summary>
        /// Register-1 counterpart of PushRegister0, with PushA1Obj for unlisted classes.
        /// </summary>
        public void PushRegister1(LiquidClass liquidClass)
        {
            switch (liquidClass)
            {
                case LiquidClass.Color:
                case LiquidClass.Path:
                case LiquidClass.String:
                case LiquidClass.Int:
                case LiquidClass.Short:
                case LiquidClass.Byte:
                case LiquidClass.Bool:
                    Emit(pCode.PushA1);
                    break;
                case LiquidClass.Long:
                    Emit(pCode.QPushC1);
                    break;
                case LiquidClass.Float:
                    Emit(pCode.DPushD1Float);
                    break;
                case LiquidClass.Double:
                    Emit(pCode.DPushD1);
                    break;
                default:
                    Emit(pCode.PushA1Obj);
                    break;
            }
        }

        /// <summary>
        /// Unlisted classes pop with the same PopA0 opcode as the scalar classes.
        /// </summary>
        public void PopRegister0(LiquidClass liquidClass)
        {
            switch (liquidClass)
            {
                case LiquidClass.Color:
                case LiquidClass.Path:
                case LiquidClass.String:
                case LiquidClass.Int:
                case LiquidClass.Short:
                case LiquidClass.Byte:
                case LiquidClass.Bool:
                    Emit(pCode.PopA0);
                    break;
                case LiquidClass.Long:
                    Emit(pCode.QPopC0);
                    break;
                case LiquidClass.Float:
                    Emit(pCode.DPopD0Float);
                    break;
                case LiquidClass.Double:
                    Emit(pCode.DPopD0);
                    break;
                default:
                    Emit(pCode.PopA0);
                    break;
            }
        }

        /// <summary>
        /// Register-1 counterpart of PopRegister0, with PopA1 for unlisted classes.
        /// </summary>
        public void PopRegister1(LiquidClass liquidClass)
        {
            switch (liquidClass)
            {
                case LiquidClass.Color:
                case LiquidClass.Path:
                case LiquidClass.String:
                case LiquidClass.Int:
                case LiquidClass.Short:
                case LiquidClass.Byte:
                case LiquidClass.Bool:
                    Emit(pCode.PopA1);
                    break;
                case LiquidClass.Long:
                    Emit(pCode.QPopC1);
                    break;
                case LiquidClass.Float:
                    Emit(pCode.DPopD1Float);
                    break;
                case LiquidClass.Double:
                    Emit(pCode.DPopD1);
                    break;
                default:
                    Emit(pCode.PopA1);
                    break;
            }
        }

        /// <summary>
        /// Byte and Short emit a Byte or Short opcode after IncA0, two words in all, while Int
        /// needs only IncA0. Long and the two floating classes have their own increment opcodes.
        /// Bool, Color, Path, String and unlisted classes throw a CompilerException.
        /// </summary>
        public void IncRegister0(LiquidClass liquidClass)
        {
            switch (liquidClass)
            {
                case LiquidClass.Byte:
                    Emit(pCode.IncA0);
                    Emit(pCode.Byte);
                    break;
                case LiquidClass.Short:
                    Emit(pCode.IncA0);
                    Emit(pCode.Short);
                    break;
                case LiquidClass.Int:
                    Emit(pCode.IncA0);
                    break;
                case LiquidClass.Long:
                    Emit(pCode.QIncC0);
                    break;
                case LiquidClass.Double: // Fall through
                case LiquidClass.Float:
                    Emit(pCode.DIncD0);
                    break;
                default:
                    throw new CompilerException("++ not allowed here");
            }
        }

        /// <summary>
        /// Same shape as IncRegister0 with the decrement opcodes, including the trailing width
        /// opcode for Byte and Short; non-numeric classes throw.
        /// </summary>
        public void DecRegister0(LiquidClass liquidClass)
        {
            switch (liquidClass)
            {
                case LiquidClass.Byte:
                    Emit(pCode.DecA0);
                    Emit(pCode.Byte);
                    break;
                case LiquidClass.Short:
                    Emit(pCode.DecA0);
                    Emit(pCode.Short);
                    break;
                case LiquidClass.Int:
                    Emit(pCode.DecA0);
                    break;
                case LiquidClass.Long:
                    Emit(pCode.QDecC0);
                    break;
                case LiquidClass.Double: // Fall through
                case LiquidClass.Float:
                    Emit(pCode.DDecD0);
                    break;
                default:
                    throw new CompilerException("-- not allowed here");
            }
        }

        /// <summary>
        /// Here the Byte or Short opcode is emitted before StoreA0, which is the reverse of its
        /// position in IncRegister0. Long, Double, String and Path use assign opcodes instead of a
        /// store, Float uses DStoreD0Float, and unlisted classes use Assign.
        /// </summary>
        public void StoreRegister0(LiquidClass liquidClass)
        {
            switch (liquidClass)
            {
                case LiquidClass.Bool:
                    Emit(pCode.StoreA0);
                    break;
                case LiquidClass.Byte:
                    Emit(pCode.Byte);
                    Emit(pCode.StoreA0);
                    break;
                case LiquidClass.Short:
                    Emit(pCode.Short);
                    Emit(pCode.StoreA0);
                    break;
                case LiquidClass.Int:
                    Emit(pCode.StoreA0);
                    break;
                case LiquidClass.Long:
                    Emit(pCode.QAssign);
                    break;
                case LiquidClass.Float:
                    Emit(pCode.DStoreD0Float);
                    break;
                case LiquidClass.Double:
                    Emit(pCode.DAssign);
                    break;
                case LiquidClass.String:
                    Emit(pCode.WAssign);
                    break;
                case LiquidClass.Path:
                    Emit(pCode.WAssign);
                    break;
                case LiquidClass.Color:
                    Emit(pCode.StoreA0);
                    break;
                default:
                    Emit(pCode.Assign);
                    break;
            }
        }

        /// <summary>
        /// Only Path and String (WFree) and unlisted classes (Free) emit anything. Every numeric
        /// class, Bool and Color emit no code, so for them Count is unchanged.
        /// </summary>
        public void FreeRegister0(LiquidClass liquidClass)
        {
            switch (liquidClass)
            {
                case LiquidClass.Color:
                    break;
                case LiquidClass.Double:
                    break;
                case LiquidClass.Float:
                    break;
                case LiquidClass.Long:
                    break;
                case LiquidClass.Int:
                    break;
                case LiquidClass.Short:
                    break;
                case LiquidClass.Byte:
                    break;
                case LiquidClass.Bool:
                    break;
                case LiquidClass.Path: // Fall through
                case LiquidClass.String:
                    Emit(pCode.WFree);
                    break;
                default:
                    Emit(pCode.Free);
                    break;
            }
        }

        /// <summary>
        /// Differs from FreeRegister0: Long and Double get their own opcodes here, QFreeA1 and
        /// DFreeA1, while Float, Color, Bool and the integer classes still emit nothing.
        /// </summary>
        public void FreeRegister1(LiquidClass liquidClass)
        {
            switch (liquidClass)
            {
                case LiquidClass.Long:
                    Emit(pCode.QFreeA1);
                    break;
                case LiquidClass.Double:
                    Emit(pCode.DFreeA1);
                    break;
                case LiquidClass.Path: // Fall through
                case LiquidClass.String:
                    Emit(pCode.WFreeA1);
                    break;
                case LiquidClass.Color:
                    break;
                case LiquidClass.Float:
                    break;
                case LiquidClass.Int:
                    break;
                case LiquidClass.Short:
                    break;
                case LiquidClass.Byte:
                    break;
                case LiquidClass.Bool:
                    break;
                default:
                    Emit(pCode.FreeA1);
                    break;
            }
        }

        /// <summary>
        /// Removes the top stack value for the class, and every branch writes two words. Classes
        /// for which FreeRegister1 emits nothing get DecrSP with operand 1. The other classes pop
        /// into register 1, and then the same free opcode that FreeRegister1 would choose is
        /// emitted, with the pop always placed before the free.
        /// </summary>
        public void PopAndFreeRegister1(LiquidClass liquidClass)
        {
            switch (liquidClass)
            {
                case LiquidClass.Color:
                case LiquidClass.Float:
                case LiquidClass.Int:
                case LiquidClass.Short:
                case LiquidClass.Byte:
                case LiquidClass.Bool:
                    Emit(pCode.DecrSP, 1);
                    break;
                case LiquidClass.Long:
                    Emit(pCode.PopA1);
                    Emit(pCode.QFreeA1);
                    break;
                case LiquidClass.Double:
                    Emit(pCode.PopA1);
                    Emit(pCode.DFreeA1);
                    break;
                case LiquidClass.Path: // Fall through
                case LiquidClass.String:
                    Emit(pCode.PopA1);
                    Emit(pCode.WFreeA1);
                    break;
                default:
                    Emit(pCode.PopA1);
                    Emit(pCode.FreeA1);
                    break;
            }
        }
    }
}
