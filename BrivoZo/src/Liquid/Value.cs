using System;
using System.Collections.Generic;
using System.Globalization;

namespace BrivoZo.Liquid
{
    public struct Value
    {
        /// <summary>
        /// Comparisons and NOT return these shared instances, so true is always 1 and false is
        /// always 0.
        /// </summary>
        public static readonly Value Zero = new Value(0.0);
        public static readonly Value One = new Value(1.0);
        public static readonly Value Empty = new Value(string.Empty);

        // *** Constructors *** //

        public Value(double real)
        {
            // Assigning a default instance first sets every backing field. A struct constructor
            // must do this before it can assign auto-properties.
            this = new Value();

            this.Type = ValueType.Real;
            this.Real = real;
        }

        public Value(string str)
        {
            // Same reason as the numeric constructor: all fields must be set before the properties
            // are assigned.
            this = new Value();

            this.Type = ValueType.String;
            this.String = str;
        }

        // *** Properties *** //

        public ValueType Type { get; set; }

        public double Real { get; set; }

        public string String { get; set; }

        // *** Public Methods *** //

        /// <summary>
        /// Converts value to target type.
        /// </summary>
        /// <param name="type">The target type.</param>
        /// <returns>The converted value.</returns>
        public Value Convert(ValueType type)
        {
            // Convert mutates the struct it is called on and returns a copy of it. In Compare it
            // runs on locals, so the values stored in the pool are never changed.
            if (this.Type != type)
            {
                switch (type)
                {
                    case ValueType.Real:
                        {
                            double parsed;
                            // Parsing always uses en-US number rules, so "1.5" reads as 1.5
                            // whatever the machine culture. An unparsable or null string becomes 0
                            // instead of raising an error.
                            if (double.TryParse(this.String, NumberStyles.Float, new CultureInfo("en-US"), out parsed))
                                this.Real = parsed;
                            else
                                this.Real = 0;
                            this.Type = type;
                        }
                        break;
                    case ValueType.String:
                        {
                            this.String = this.Real.ToString();
                            this.Type = type;
                        }
                        break;
                }
            }
            return this;
        }

        /// <summary>
        /// Evaluates a unary operator for the value.
        /// </summary>
        /// <param name="token">The operator.</param>
        /// <returns>The resulting value.</returns>
        public Value UnaryOperator(Token token)
        {
            // Every unary operator needs a number, and text always fails here.
            if (this.Type != ValueType.Real)
                throw new BasicException(BasicError.InvalidOperator);

            switch (token)
            {
                case Token.Add:
                    return this;
                case Token.Subtract:
                    return new Value(-this.Real);
                case Token.Not:
                    // NOT is logical, not bitwise: 0 gives 1 and any nonzero value, including
                    // fractions, gives 0.
                    return this.Real == 0 ? Value.One : Value.Zero;
            }
            throw new BasicException(BasicError.InvalidOperator);
        }

        /// <summary>
        /// Evaluates a binary operator with another value.
        /// </summary>
        /// <param name="b">The other value.</param>
        /// <param name="token">The operator.</param>
        /// <returns>The resulting value.</returns>
        public Value BinaryOperator(Value b, Token token)
        {
            var a = this;
            // Operands are never converted implicitly here, so mixing text and a number is always
            // a type mismatch.
            if (a.Type != b.Type)
                throw new BasicException(BasicError.TypeMismatch);

            // Any type other than Real is handled as text. Only concatenation and the comparisons
            // are defined for it.
            if (a.Type != ValueType.Real)
            {
                switch (token)
                {
                    case Token.Add:
                        return new Value(a.String + b.String);

                    case Token.Equal:
                        return a.String == b.String ? Value.One : Value.Zero;
                    case Token.NotEqual:
                        return a.String != b.String ? Value.One : Value.Zero;
                    case Token.Less:
                        // string.Compare orders by the current culture, while Equal and NotEqual
                        // compare the exact characters.
                        return string.Compare(a.String, b.String) < 0 ? Value.One : Value.Zero;
                    case Token.Greater:
                        return string.Compare(a.String, b.String) > 0 ? Value.One : Value.Zero;
                    case Token.LessEqual:
                        return string.Compare(a.String, b.String) <= 0 ? Value.One : Value.Zero;
                    case Token.GreaterEqual:
                        return string.Compare(a.String, b.String) >= 0 ? Value.One : Value.Zero;
                }
                throw new BasicException(BasicError.InvalidOperator);
            }

            switch (token)
            {
                // Bit operators
                case Token.Or:
                    // Both operands are truncated toward zero to int before the bit operation, for
                    // example 5.9 OR 2 = 5 | 2 = 7.
                    return new Value((int)a.Real | (int)b.Real);
                case Token.Xor:
                    return new Value((int)a.Real ^ (int)b.Real);
                case Token.And:
                    return new Value((int)a.Real & (int)b.Real);

                // Equality operators
                case Token.Equal:
                    return a.Real == b.Real ? Value.One : Value.Zero;
                case Token.NotEqual:
                    return a.Real != b.Real ? Value.One : Value.Zero;
                case Token.Less:
                    return a.Real < b.Real ? Value.One : Value.Zero;
                case Token.Greater:
                    return a.Real > b.Real ? Value.One : Value.Zero;
                case Token.LessEqual:
                    return a.Real <= b.Real ? Value.One : Value.Zero;
                case Token.GreaterEqual:
                    return a.Real >= b.Real ? Value.One : Value.Zero;

                // Math operators
                case Token.ShiftLeft:
                    // Operands are truncated to int as in the bit operators, for example 1.7 <<
                    // 3.2 = 1 << 3 = 8.
                    return new Value((int)a.Real << (int)b.Real);
                case Token.ShiftRight:
                    return new Value((int)a.Real >> (int)b.Real);
                case Token.Add:
                    return new Value(a.Real + b.Real);
                case Token.Subtract:
                    return new Value(a.Real - b.Real);
                case Token.Modulus:
                    return new Value(a.Real % b.Real);
                case Token.IntegerDivide:
                    // The divisor is tested after truncation, so 0.5 counts as zero here.
                    // Otherwise the result would be 7 \ 2 = 3.
                    if ((int)b.Real == 0)
                        throw new BasicException(BasicError.DivisionByZero);
                    return new Value((int)a.Real / (int)b.Real);
                case Token.Multiply:
                    return new Value(a.Real * b.Real);
                case Token.Divide:
                    // The divisor is tested on the full real value, so 0.5 is allowed and 1 / 0.5
                    // = 2.
                    if (b.Real == 0)
                        throw new BasicException(BasicError.DivisionByZero);
                    return new Value(a.Real / b.Real);
                case Token.Power:
                    return new Value(Math.Pow(a.Real, b.Real));
            }
            throw new BasicException(BasicError.InvalidOperator);
        }

        public override string ToString()
        {
            // Any type other than Real is treated as text.
            if (this.Type != ValueType.Real)
                return this.String;

            return this.Real.ToString();
        }
    }

    public class ValuePool
    {
        private readonly BrivoZo.DSL.Pool<Value> bag = new DSL.Pool<Value>();

        /// <summary>
        /// Returns the number of values in the pool.
        /// </summary>
        public int Count { get { return this.bag.Count; } }

        /// <summary>
        /// Returns the cursor position.
        /// </summary>
        public int Cursor { get { return this.bag.Cursor; } }

        /// <summary>
        /// Gets or sets a value in the pool.
        /// </summary>
        /// <param name="id">The index of the value in the pool.</param>
        /// <returns>The return value.</returns>
        public Value this[int id]
        {
            get { return this.bag[id]; }
            set { this.bag[id] = value; }
        }

        public override string ToString()
        {
            return string.Format("ValuePool (Count: {0}, Cursor: {1})", this.bag.Count, this.bag.Cursor);
        }

        /// <summary>
        /// Adds a new value to the pool.
        /// </summary>
        /// <param name="parentId">The ID of the block the value belongs to.</param>
        /// <param name="value">The value.</param>
        /// <returns>The index of the new value in the pool.</returns>
        public int New(int parentId, Value value)
        {
            // Plain values are always stored with LiquidClass.None.
            return this.bag.New(parentId, LiquidClass.None, value);
        }

        /// <summary>
        /// Creates a copy of a value in the pool.
        /// </summary>
        /// <param name="parentId">The ID of the block the copy belongs to.</param>
        /// <param name="id">The index of the original value in the pool.</param>
        /// <returns>The index of the copy in the pool.</returns>
        public int Copy(int parentId, int id)
        {
            // The stored struct is read out and stored again under a new index and parent, so
            // later assignments to either index do not affect the other.
            return this.bag.New(parentId, LiquidClass.None, this.bag[id]);
        }

        /// <summary>
        /// Compares two values in the pool.
        /// </summary>
        /// <param name="lhs">The index of one value in the pool.</param>
        /// <param name="rhs">The index of the other value in the pool.</param>
        /// <returns>0 if values are equal, -1/1 if less/greater.</returns>
        public int Compare(int lhs, int rhs)
        {
            var a = this.bag[lhs];
            var b = this.bag[rhs];
            // The operand whose type has the lower enum value is converted to the other operand's
            // type, so the order of ValueType members decides which way a mixed comparison goes.
            if (a.Type > b.Type)
                b = b.Convert(a.Type);
            else
                a = a.Convert(b.Type);
            if (a.Type == ValueType.Real)
            {
                if (a.Real < b.Real) return -1;
                if (a.Real > b.Real) return 1;
                return 0;
            }
            // Text ordering follows string.Compare, so the result may be any sign-bearing int, not
            // only -1 or 1.
            return string.Compare(a.String, b.String);
        }

        public int GetParent(int id) => this.bag.GetParent(id);
        public void SetParent(int id, int parentId) => this.bag.SetParent(id, parentId);

        public void IncReferenceCount(int id) => this.bag.IncReferenceCount(id);
        public bool DecReferenceCount(int id) => this.bag.DecReferenceCount(id);

        public LiquidClass GetLiquidClass(int id) => this.bag.GetLiquidClass(id);

        /// <summary>
        /// Sets cursor to first item in pool.
        /// </summary>
        /// <returns>Index of first item in pool.</returns>
        public int Head() { return this.bag.Head(); }

        /// <summary>
        /// Moves cursor to next item in pool.
        /// </summary>
        /// <returns>Index of next item in pool.</returns>
        public int Next() { return this.bag.Next(); }

        /// <summary>
        /// Moves cursor to previous item in pool.
        /// </summary>
        /// <returns>Index of previous item in pool.</returns>
        public int Prev() { return this.bag.Prev(); }

        /// <summary>
        /// Sets cursor to last item in pool.
        /// </summary>
        /// <returns>Index of last item in pool.</returns>
        public int Tail() { return this.bag.Tail(); }

        /// <summary>
        /// Returns value at cursor position.
        /// </summary>
        /// <returns>The value at cursor position.</returns>
        public Value Read() { return this.bag.Read(); }

        /// <summary>
        /// Frees up an item in the pool.
        /// </summary>
        /// <param name="id">The index of the value in the pool.</param>
        public void Free(int id) { this.bag.Free(id); }

        /// <summary>
        /// Gets a list of leftover (undisposed) items in the pool. Most useful for debugging.
        /// </summary>
        /// <param name="parentId">The ID of the block to get leftover items for.</param>
        /// <returns>The list of leftover items.</returns>
        public List<int> GetLeftover(int parentId = 0) => this.bag.GetLeftover(parentId);

        /// <summary>
        /// Frees up all items that belong to a given block.
        /// </summary>
        /// <param name="parentId">The ID of the block to free.</param>
        public void FreeLeftover(int parentId = 0) => this.bag.FreeLeftover(parentId);
    }
}
