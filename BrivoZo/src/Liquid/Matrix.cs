/*
 * Stores a width-by-height grid in one flat int array inherited from Collection, in row-major
 * order: the element in row i and column j sits at i * width + j. setCapacity is the one place
 * that allocates, reshapes or drops that array, releasing dropped items through freeDelegate, and
 * both Constructor and shutdown go through it. Add, Subtract and the two Multiply overloads
 * validate their operands, ask the object factory for a new matrix of the same class and size, and
 * fill it element by element. How a slot is read depends on the item class: Byte, Short and Int
 * hold the value itself, Float goes through Util conversions, and Long and Double hold sandbox
 * handles.
 */
using LiquidCompiler;
using BrivoZo.Exec;
using System;

namespace BrivoZo.Liquid
{
    /// <summary>
    /// A generic two-dimensional data structure. Provides basic methods to 
    /// perform mathematical operations on matrices.
    /// </summary>
    public class Matrix : Collection
    {
        /// <summary>
        /// Set by setCapacity: true only when both dimensions are positive and equal. Identity and
        /// the scalar Multiply check it.
        /// </summary>
        protected bool isSquared;
        /// <summary>
        /// Always width * height, and the length of items whenever items is not null.
        /// </summary>
        protected int capacity;
        protected int width;
        protected int height;

        /// <summary>
        /// Bytes per slot, used only to derive maxElementCount.
        /// </summary>
        protected int elementSize;
        /// <summary>
        /// int.MaxValue / 4 = 536870911; setCapacity refuses any larger product with OutOfMemory.
        /// </summary>
        protected int maxElementCount;

        /// <summary>
        /// Indicates whether the number of matrix rows is equal to 
        /// the number of matrix columns.
        /// </summary>
        public bool IsSquared
        {
            get
            {
                return isSquared;
            }
        }

        /// <summary>
        /// The number of columns in the matrix (in other words, the 
        /// number of elements in a single row).
        /// </summary>
        public int Width
        {
            get
            {
                return width;
            }
        }

        /// <summary>
        /// The number of rows in the matrix (in other words, the 
        /// number of elements in a single column).
        /// </summary>
        public int Height
        {
            get
            {
                return height;
            }
        }

        /// <summary>
        /// Matrix constructor.
        /// </summary>
        public Matrix(Sandbox sandbox, int id)
            : base(sandbox, id)
        {
        }

        /// <summary>
        /// Returns a string containing the raw data for debugging purpose.
        /// </summary>
        public override string Inspect()
        {
            return string.Format("Matrix (Dimensions: {0}x{1})", width, height);
        }

        /// <summary>
        /// Initializes a newly created matrix using the specified 
        /// dimensions. Width and height are initially set to 0.
        /// </summary>
        /// <param name="width">The number of columns in the matrix.</param>
        /// <param name="height">The number of rows in the matrix.</param>
        public void Constructor(LiquidClass liquidClass, int width, int height)
        {
            // Sets up the Collection part for the item class before any array exists.
            Constructor(liquidClass);

            // Width and height start at 0 so setCapacity's unchanged-size check compares against
            // an empty matrix; a 0x0 request therefore returns at once and leaves items null.
            capacity = 0;
            this.width = 0;
            this.height = 0;

            // Each slot is one 4-byte int.
            elementSize = 4;
            maxElementCount = int.MaxValue / elementSize;

            // Allocation, and any error for negative or oversized dimensions, happens here; on
            // error the matrix stays 0x0.
            setCapacity(width, height);
        }

        private void setCapacity(int newWidth, int newHeight)
        {
            // Same dimensions means nothing to copy or free, so the existing items are kept as
            // they are.
            if (newWidth == width && newHeight == height)
                return;

            // For example 3 columns by 2 rows gives 6 slots. A negative width with a positive
            // height gives a negative product, which is rejected below.
            int newCapacity = newWidth * newHeight;

            if (newCapacity != 0)
            {
                // Errors here leave width, height, capacity and items unchanged.
                if (newCapacity < 0)
                {
                    RaiseError(ErrorCode.IllegalQuantity, "");
                    return;
                }

                // The check runs before the allocation, so an oversized request never touches the
                // old items.
                if (newCapacity > maxElementCount)
                {
                    RaiseError(ErrorCode.OutOfMemory, "");
                    return;
                }

                // A matrix that already has items is reshaped by copying rows into a fresh array,
                // keeping each element at the same row and column where it still fits.
                if (items != null)
                {
                    // New slots start at 0, so rows or columns added by growth are empty.
                    int[] newItems = new int[newCapacity];

                    // With freeDelegate set, every element that falls outside the new bounds is
                    // released instead of being silently dropped.
                    if (freeDelegate != null)
                    {
                        for (int i = 0; i < height; i++)
                        {
                            // Rows use the new width in the destination and the old width in the
                            // source. Reshaping 3x2 to 2x3 moves row 1, column 0 from offset 1 * 3
                            // + 0 = 3 to 1 * 2 + 0 = 2, and drops column 2 of each row.
                            int newOffset = i * newWidth;
                            int offset = i * width;

                            for (int j = 0; j < width; j++)
                            {
                                int item = items[offset + j];

                                // Keeps the element only when its column is below the new width
                                // and its row below the new height; the loops walk only the old
                                // dimensions, so new rows and columns stay 0.
                                if (j < newWidth && i < newHeight)
                                    newItems[newOffset + j] = item;
                                else
                                    freeDelegate(item);
                            }
                        }
                    }
                    else
                    {
                        // Same copy as above, but out-of-bounds elements are simply dropped
                        // because there is no freeDelegate to call.
                        for (int i = 0; i < height; i++)
                        {
                            int newOffset = i * newWidth;
                            int offset = i * width;

                            for (int j = 0; j < width; j++)
                            {
                                int item = items[offset + j];

                                if (j < newWidth && i < newHeight)
                                    newItems[newOffset + j] = item;
                            }
                        }
                    }

                    items = newItems;
                }
                else
                {
                    // First allocation, for example right after Constructor: every slot starts at
                    // 0.
                    items = new int[newCapacity];
                }
            }
            else
            {
                // A zero product (either dimension 0) releases every current element through
                // freeDelegate and drops the array; shutdown uses this path.
                if (freeDelegate != null)
                {
                    for (int i = 0; i < capacity; i++)
                    {
                        freeDelegate(items[i]);
                    }
                }

                // With items null, capacity becomes 0 below, so the loops elsewhere that run to
                // capacity do nothing.
                items = null;
            }

            // A 1x1 matrix counts as square; 0x0 does not.
            isSquared = newWidth > 0 && newHeight > 0 && newWidth == newHeight;

            // These are assigned only after the new array is in place, so capacity, width and
            // height always describe items.
            capacity = newCapacity;
            width = newWidth;
            height = newHeight;
        }

        /// <summary>
        /// Calls the registered GC delegate with the reference to each item, 
        /// so that the garbage collector knows which items are referenced by 
        /// other objects.
        /// </summary>
        public override void MarkCollection()
        {
            // Only item classes above Primitive hold object ids worth marking; for value classes
            // the slots are plain numbers and are skipped.
            if (itemLiquidClass > LiquidClass.Primitive)
            {
                for (int i = 0; i < capacity; i++)
                {
                    sandbox.GarbageCollector.MarkObject(items[i]);
                }
            }
        }


        /// <summary>
        /// Resets the iterator.
        /// </summary>
        public override void EnumInit()
        {
            // Starts before the first slot, so the first EnumNext moves to index 0. isModified is
            // also cleared here.
            enumIndex = -1;
            isModified = false;
        }

        /// <summary>
        /// Returns the current internal enumerator key.
        /// </summary>
        /// <returns>The current iterator key.</returns>
        public override int EnumLoad()
        {
            return enumIndex;
        }

        /// <summary>
        /// Advances the iterator to the next element in the collection. 
        /// Returns false if there are no more elements.
        /// </summary>
        /// <returns>True if the iterator could advance, or false if the 
        /// end of the collection has been reached.</returns>
        public override bool EnumNext()
        {
            // Walks the flat array in row-major order. With capacity 6 the index goes 0 to 5, and
            // the call after 5 returns false; EnumLoad hands back that flat index, not a row and
            // column.
            if (enumIndex < capacity - 1)
            {
                enumIndex++;
                return true;
            }

            return false;
        }


        /// <summary>
        /// Performs matrix addition of two matrices. This method returns a new 
        /// matrix with the same dimensions as the specified matrices.
        /// </summary>
        /// <param name="lhs">The left matrix.</param>
        /// <param name="rhs">The right matrix.</param>
        /// <returns>A new matrix that represents (lhs + rhs).</returns>
        public Matrix Add(Matrix lhs, Matrix rhs)
        {
            // Both operands are checked before any allocation, so a null operand produces no
            // result matrix.
            if (lhs == null || rhs == null)
            {
                RaiseError(ErrorCode.NullObject, "");
                return null;
            }

            LiquidClass itemLiquidClass = lhs.ItemLiquidClass;
            int width = lhs.Width;
            int height = lhs.Height;

            // The operands must share item class, width and height; any mismatch raises Denied and
            // creates nothing.
            if ((lhs.ItemLiquidClass != rhs.ItemLiquidClass) ||
                (lhs.Width != rhs.Width) || (lhs.Height != rhs.Height))
            {
                RaiseError(ErrorCode.Denied, "");
                return null;
            }

            // The result is made with lhs's parent as its parent, not this matrix.
            int parentId = lhs.GetParent().ThisId;
            Matrix result = sandbox.ObjectFactory.NewMatrix(itemLiquidClass, width, height, parentId);

            // Each case loops over lhs.capacity, which equals the capacity of rhs and of the
            // result after the checks above.
            switch (itemLiquidClass)
            {
                case LiquidClass.Byte:
                    for (int i = 0; i < lhs.capacity; i++)
                    {
                        // The cast keeps the sum within byte range by truncating high bits: 200 +
                        // 100 = 300 becomes 44.
                        result.items[i] = (byte)(lhs.items[i] + rhs.items[i]);
                    }
                    break;
                case LiquidClass.Short:
                    for (int i = 0; i < lhs.capacity; i++)
                    {
                        // Same truncation for short: 30000 + 10000 = 40000 becomes -25536.
                        result.items[i] = (short)(lhs.items[i] + rhs.items[i]);
                    }
                    break;
                case LiquidClass.Int:
                    for (int i = 0; i < lhs.capacity; i++)
                    {
                        // Int sums that exceed int range wrap in C#'s default unchecked context.
                        result.items[i] = lhs.items[i] + rhs.items[i];
                    }
                    break;
                case LiquidClass.Long:
                    for (int i = 0; i < lhs.capacity; i++)
                    {
                        // Long slots hold handles: the values are read through the sandbox and a
                        // new long owned by the result is created for each sum.
                        long lhsLong = sandbox.GetLong(lhs.items[i]);
                        long rhsLong = sandbox.GetLong(rhs.items[i]);
                        result.items[i] = sandbox.NewLong(result.ThisId, lhsLong + rhsLong);
                    }
                    break;
                case LiquidClass.Float:
                    for (int i = 0; i < lhs.capacity; i++)
                    {
                        // Float elements are converted out of the int slot, added as floats, then
                        // converted back into the result slot.
                        float lhsFloat = Util.Int2Float(lhs.items[i]);
                        float rhsFloat = Util.Int2Float(rhs.items[i]);
                        result.items[i] = Util.Float2Int(lhsFloat + rhsFloat);
                    }
                    break;
                case LiquidClass.Double:
                    for (int i = 0; i < lhs.capacity; i++)
                    {
                        double lhsDouble = sandbox.GetDouble(lhs.items[i]);
                        double rhsDouble = sandbox.GetDouble(rhs.items[i]);
                        result.items[i] = sandbox.NewDouble(result.ThisId, lhsDouble + rhsDouble);
                    }
                    break;
                // Any other item class raises IllegalType, yet the newly made result is still
                // returned with its slots at 0.
                default:
                    RaiseError(ErrorCode.IllegalType, "");
                    break;
            }

            isModified = true;

            return result;
        }

        /// <summary>
        /// Clears the matrix by deleting all its elements.
        /// </summary>
        public void Clear()
        {
            // Releases each element before zeroing, so handle-based items are not left orphaned;
            // width and height stay unchanged.
            if (freeDelegate != null)
            {
                for (int i = 0; i < capacity; i++)
                {
                    freeDelegate(items[i]);
                }
            }

            items.Fill(0);

            isModified = true;
        }

        /// <summary>
        /// Fills each element in the matrix with the specified item. 
        /// Any existing elements are deleted.
        /// </summary>
        /// <param name="item">The value to fill elements with.</param>
        public void Fill(int item)
        {
            // With copyDelegate, each slot gets its own copy owned by this matrix (thisId);
            // without it, the same item value goes into every slot.
            if (copyDelegate != null)
            {
                if (freeDelegate != null)
                {
                    for (int i = 0; i < capacity; i++)
                    {
                        freeDelegate(items[i]);
                        items[i] = copyDelegate(thisId, item);
                    }
                }
                else
                {
                    for (int i = 0; i < capacity; i++)
                    {
                        items[i] = copyDelegate(thisId, item);
                    }
                }
            }
            else
            {
                // freeDelegate releases the element that each slot held before it is overwritten.
                if (freeDelegate != null)
                {
                    for (int i = 0; i < capacity; i++)
                    {
                        freeDelegate(items[i]);
                        items[i] = item;
                    }
                }
                else
                {
                    for (int i = 0; i < capacity; i++)
                    {
                        items[i] = item;
                    }
                }
            }

            isModified = true;
        }

        /// <summary>
        /// Takes the current matrix and revolves it to achieve the 
        /// identity matrix.
        /// </summary>
        public void Identity()
        {
            // Only square matrices have a full diagonal, so non-square ones raise Denied and are
            // left unchanged.
            if (!isSquared)
            {
                RaiseError(ErrorCode.Denied, "");
                return;
            }

            switch (itemLiquidClass)
            {
                case LiquidClass.Int:
                case LiquidClass.Short:
                case LiquidClass.Byte:
                    {
                        // Every slot is zeroed first so only the diagonal is 1 afterwards.
                        for (int i = 0; i < capacity; i++)
                        {
                            items[i] = 0;
                        }

                        for (int i = 0; i < height; i++)
                        {
                            // Diagonal offsets are i * width + i: for 3x3 these are 0, 4 and 8.
                            int offset = (i * width) + i;
                            items[offset] = 1;
                        }
                        break;
                    }
                // Long and Double slots hold handles, so the old ones are released before zeroing
                // and each diagonal 1 is a newly created sandbox value owned by this matrix.
                case LiquidClass.Long:
                    {
                        for (int i = 0; i < capacity; i++)
                        {
                            freeDelegate(items[i]);
                            items[i] = 0;
                        }

                        for (int i = 0; i < height; i++)
                        {
                            int offset = (i * width) + i;
                            items[offset] = sandbox.NewLong(thisId, 1L);
                        }
                        break;
                    }
                // Float slots take 1f through Util.Float2Int; the zeros are written directly.
                case LiquidClass.Float:
                    {
                        for (int i = 0; i < capacity; i++)
                        {
                            items[i] = 0;
                        }

                        for (int i = 0; i < height; i++)
                        {
                            int offset = (i * width) + i;
                            items[offset] = Util.Float2Int(1f);
                        }
                        break;
                    }
                case LiquidClass.Double:
                    {
                        for (int i = 0; i < capacity; i++)
                        {
                            freeDelegate(items[i]);
                            items[i] = 0;
                        }

                        for (int i = 0; i < height; i++)
                        {
                            int offset = (i * width) + i;
                            items[offset] = sandbox.NewDouble(thisId, 1.0);
                        }
                        break;
                    }
                // Other item classes raise Denied without changing any element.
                default:
                    RaiseError(ErrorCode.Denied, "");
                    break;
            }

            isModified = true;
        }

        /// <summary>
        /// Performs matrix multiplication with two matrices. This method 
        /// returns a new matrix with the same dimensions as the specified 
        /// matrices.
        /// </summary>
        /// <param name="lhs">The left matrix.</param>
        /// <param name="rhs">The right matrix.</param>
        /// <returns>A new matrix that represents the product of (lhs * rhs).</returns>
        public Matrix Multiply(Matrix lhs, Matrix rhs)
        {
            if (lhs == null || rhs == null)
            {
                RaiseError(ErrorCode.NullObject, "");
                return null;
            }

            LiquidClass itemLiquidClass = lhs.ItemLiquidClass;
            int width = lhs.Width;
            int height = lhs.Height;

            // Same validation as Add: matching item class and dimensions, otherwise Denied with no
            // result.
            if ((lhs.ItemLiquidClass != rhs.ItemLiquidClass) ||
                (lhs.Width != rhs.Width) || (lhs.Height != rhs.Height))
            {
                RaiseError(ErrorCode.Denied, "");
                return null;
            }

            int parentId = lhs.GetParent().ThisId;
            Matrix result = sandbox.ObjectFactory.NewMatrix(itemLiquidClass, width, height, parentId);

            // Multiplies element by element, position i of lhs with position i of rhs, with the
            // same per-class truncation, handle and Float handling as Add.
            switch (itemLiquidClass)
            {
                case LiquidClass.Byte:
                    for (int i = 0; i < lhs.capacity; i++)
                    {
                        result.items[i] = (byte)(lhs.items[i] * rhs.items[i]);
                    }
                    break;
                case LiquidClass.Short:
                    for (int i = 0; i < lhs.capacity; i++)
                    {
                        result.items[i] = (short)(lhs.items[i] * rhs.items[i]);
                    }
                    break;
                case LiquidClass.Int:
                    for (int i = 0; i < lhs.capacity; i++)
                    {
                        result.items[i] = lhs.items[i] * rhs.items[i];
                    }
                    break;
                case LiquidClass.Long:
                    long lhsLong = 0, rhsLong = 0;
                    for (int i = 0; i < lhs.capacity; i++)
                    {
                        lhsLong = sandbox.GetLong(lhs.items[i]);
                        rhsLong = sandbox.GetLong(rhs.items[i]);
                        result.items[i] = sandbox.NewLong(result.ThisId, lhsLong * rhsLong);
                    }
                    break;
                case LiquidClass.Float:
                    for (int i = 0; i < lhs.capacity; i++)
                    {
                        float lhsFloat = Util.Int2Float(lhs.items[i]);
                        float rhsFloat = Util.Int2Float(rhs.items[i]);
                        result.items[i] = Util.Float2Int(lhsFloat * rhsFloat);
                    }
                    break;
                case LiquidClass.Double:
                    for (int i = 0; i < lhs.capacity; i++)
                    {
                        double lhsDouble = sandbox.GetDouble(lhs.items[i]);
                        double rhsDouble = sandbox.GetDouble(rhs.items[i]);
                        result.items[i] = sandbox.NewDouble(result.ThisId, lhsDouble * rhsDouble);
                    }
                    break;
                default:
                    RaiseError(ErrorCode.IllegalType, "");
                    break;
            }

            isModified = true;

            return result;
        }

        /// <summary>
        /// Performs a basic scalar multiplication with a matrix.
        /// </summary>
        /// <param name="lhs">The left matrix.</param>
        /// <param name="rhs">The right number.</param>
        /// <returns>A new matrix that represents (lhs * rhs).</returns>
        public Matrix Multiply(Matrix lhs, double rhs)
        {
            if (lhs == null)
            {
                RaiseError(ErrorCode.NullObject, "");
                return null;
            }

            // This overload accepts only square matrices and raises Denied for any other shape,
            // before any result is created.
            if (!lhs.IsSquared)
            {
                RaiseError(ErrorCode.Denied, "");
                return null;
            }

            LiquidClass itemLiquidClass = lhs.ItemLiquidClass;
            int width = lhs.Width;
            int height = lhs.Height;

            int parentId = lhs.GetParent().ThisId;
            Matrix result = sandbox.ObjectFactory.NewMatrix(itemLiquidClass, width, height, parentId);

            switch (itemLiquidClass)
            {
                // Each element is multiplied as a double and cast back: 10 * 2.5 = 25 for a byte.
                case LiquidClass.Byte:
                    for (int i = 0; i < lhs.capacity; i++)
                    {
                        result.items[i] = (byte)(lhs.items[i] * rhs);
                    }
                    break;
                case LiquidClass.Short:
                    for (int i = 0; i < lhs.capacity; i++)
                    {
                        result.items[i] = (short)(lhs.items[i] * rhs);
                    }
                    break;
                // The cast to int truncates toward zero: 7 * 1.5 = 10.5 becomes 10, and -7 * 1.5
                // becomes -10.
                case LiquidClass.Int:
                    for (int i = 0; i < lhs.capacity; i++)
                    {
                        result.items[i] = (int)(lhs.items[i] * rhs);
                    }
                    break;
                // The long value is multiplied in double arithmetic and truncated back to long
                // before a new handle is made for the result.
                case LiquidClass.Long:
                    for (int i = 0; i < lhs.capacity; i++)
                    {
                        long lhsLong = sandbox.GetLong(lhs.items[i]);
                        result.items[i] = sandbox.NewLong(result.ThisId, (long)(lhsLong * rhs));
                    }
                    break;
                case LiquidClass.Float:
                    for (int i = 0; i < lhs.capacity; i++)
                    {
                        float lhsFloat = Util.Int2Float(lhs.items[i]);
                        result.items[i] = Util.Float2Int((float)(lhsFloat * rhs));
                    }
                    break;
                case LiquidClass.Double:
                    for (int i = 0; i < lhs.capacity; i++)
                    {
                        double lhsDouble = sandbox.GetDouble(lhs.items[i]);
                        result.items[i] = sandbox.NewDouble(result.ThisId, lhsDouble * rhs);
                    }
                    break;
                default:
                    RaiseError(ErrorCode.IllegalType, "");
                    break;
            }

            isModified = true;

            return result;
        }

        /// <summary>
        /// Performs matrix subtraction of two matrices. This method returns 
        /// a new matrix with the same dimensions as the specified matrices.
        /// </summary>
        /// <param name="lhs">The left matrix.</param>
        /// <param name="rhs">The right matrix.</param>
        /// <returns>A new matrix that represents (lhs - rhs).</returns>
        public Matrix Subtract(Matrix lhs, Matrix rhs)
        {
            if (lhs == null || rhs == null)
            {
                RaiseError(ErrorCode.NullObject, "");
                return null;
            }

            LiquidClass itemLiquidClass = lhs.ItemLiquidClass;
            int width = lhs.Width;
            int height = lhs.Height;

            if ((lhs.ItemLiquidClass != rhs.ItemLiquidClass) ||
                (lhs.Width != rhs.Width) || (lhs.Height != rhs.Height))
            {
                RaiseError(ErrorCode.Denied, "");
                return null;
            }

            // Subtraction follows the same checks and per-class handling as Add, with rhs taken
            // from lhs.
            int parentId = lhs.GetParent().ThisId;
            Matrix result = sandbox.ObjectFactory.NewMatrix(itemLiquidClass, width, height, parentId);

            switch (itemLiquidClass)
            {
                // Byte differences below zero wrap through the cast: 5 - 10 = -5 becomes 251.
                case LiquidClass.Byte:
                    for (int i = 0; i < lhs.capacity; i++)
                    {
                        result.items[i] = (byte)(lhs.items[i] - rhs.items[i]);
                    }
                    break;
                case LiquidClass.Short:
                    for (int i = 0; i < lhs.capacity; i++)
                    {
                        result.items[i] = (short)(lhs.items[i] - rhs.items[i]);
                    }
                    break;
                case LiquidClass.Int:
                    for (int i = 0; i < lhs.capacity; i++)
                    {
                        result.items[i] = lhs.items[i] - rhs.items[i];
                    }
                    break;
                case LiquidClass.Long:
                    for (int i = 0; i < lhs.capacity; i++)
                    {
                        long lhsLong = sandbox.GetLong(lhs.items[i]);
                        long rhsLong = sandbox.GetLong(rhs.items[i]);
                        result.items[i] = sandbox.NewLong(result.ThisId, lhsLong - rhsLong);
                    }
                    break;
                case LiquidClass.Float:
                    for (int i = 0; i < lhs.capacity; i++)
                    {
                        float lhsFloat = Util.Int2Float(lhs.items[i]);
                        float rhsFloat = Util.Int2Float(rhs.items[i]);
                        result.items[i] = Util.Float2Int(lhsFloat - rhsFloat);
                    }
                    break;
                case LiquidClass.Double:
                    for (int i = 0; i < lhs.capacity; i++)
                    {
                        double lhsDouble = sandbox.GetDouble(lhs.items[i]);
                        double rhsDouble = sandbox.GetDouble(rhs.items[i]);
                        result.items[i] = sandbox.NewDouble(result.ThisId, lhsDouble - rhsDouble);
                    }
                    break;
                default:
                    RaiseError(ErrorCode.IllegalType, "");
                    break;
            }

            isModified = true;

            return result;
        }

        protected override void shutdown()
        {
            // Resizing to 0x0 takes setCapacity's zero path, releasing every element and dropping
            // the array before the base class shuts down; a matrix already 0x0 returns early
            // there.
            setCapacity(0, 0);

            base.shutdown();
        }
    }
}
