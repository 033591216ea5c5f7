/*--------------+--------------------------------------------------------
 *
 * File: VirtualMachine.cs
 *
 *--+---1---------2---------3---------4---------5---------6---------7---------*/
using System;
using System.Collections.Generic;
using BrivoZo.Liquid;
using static BrivoZo.Liquid.Process;

/* Language:: C#
 *
 * Description:
 * * VirtualMachine.cs
 * ** The Liquid Virtual Machine.
 */
namespace BrivoZo.Exec
{
    /// <summary>
    /// Executes Liquid bytecode one instruction at a time with a switch over pCode. The registers
    /// live in locals of Run: integer a0 and a1, long c0 and c1, double d0 and d1, a pointer bx
    /// with its cached value b0, and pc, sp, bp, ds and id. A scheduled run loads them from the
    /// process's PCB and writes them back when the slice ends, while a synchronous run starts them
    /// from zero on the VM's own stack and restores the process state afterwards. Long, double and
    /// string values that do not fit in one int travel as handles into sandbox pools.
    /// </summary>
    public class VirtualMachine
    {
        /// <summary>
        /// Number of instructions between clock checks in Run; each native call also forces an
        /// earlier check by zeroing the countdown.
        /// </summary>
        private const int IRQ = 256;

        /// <summary>
        /// Source of the object, string, long and double pools, the class pool and the object
        /// factory that the instructions work on.
        /// </summary>
        private readonly Sandbox sandbox;

        /// <summary>
        /// Value stack used only by synchronous runs (startPC other than 0); scheduled runs use the
        /// process's own Stack. Poke and Peek read and write this array, so a caller can place
        /// arguments before a synchronous Run and read values left on it afterwards.
        /// </summary>
        private readonly int[]                        vmStack;
        /// <summary>
        /// Parallel flags, one per slot of vmStack, true where the slot holds an object id rather
        /// than a plain value.
        /// </summary>
        private readonly bool[]                       vmStackIsObject;
        /// <summary>
        /// Frames pushed by Call, VTable, CallClass and VTableClass in synchronous runs; Run clears
        /// it on entry in that mode and EndFunc pops it.
        /// </summary>
        private readonly Stack<CallFrame> vmCallStack;

        /// <summary>
        /// Both arrays get Program.VM_STACK_SIZE slots, and Run uses that length as the stack limit
        /// S for synchronous runs.
        /// </summary>
        public VirtualMachine(Sandbox sandbox)
        {
            this.sandbox = sandbox;

            vmStack         = new int[Program.VM_STACK_SIZE];
            vmStackIsObject = new bool[Program.VM_STACK_SIZE];

            vmCallStack = new Stack<CallFrame>();
        }

        /// <summary>
        /// Writes data to wherever bx points and returns it, so each store instruction can set b0
        /// to the stored value in the same statement. LoAddress selects the target: int.MinValue
        /// means stack slot HiAddress, 0 means the process's data segment, a positive id means a
        /// field in that pool object's DataSpace, and a negative value means element HiAddress of
        /// the collection whose id is -LoAddress. The isObject flag is recorded only for stack
        /// slots.
        /// </summary>
        private int saveBX(SmartPointer bx, int[] stack, bool[] stackIsObject, int[] dataSpace, int data, bool isObject = false)
        {
            // The int.MinValue test must come before the negative test, because int.MinValue is
            // itself negative and cannot be negated into a valid object id.
            if (bx.LoAddress == int.MinValue)
            {
                stack[bx.HiAddress]         = data;
                stackIsObject[bx.HiAddress] = isObject;
            }
            else if (bx.LoAddress == 0)
            {
                dataSpace[bx.HiAddress] = data;
            }
            else if (bx.LoAddress > 0)
            {
                // A positive LoAddress is the object id set by PointMacro or PointMicro; for
                // example bx = (7, 3) writes field 3 of object 7.
                sandbox.ObjectPool[bx.LoAddress].DataSpace[bx.HiAddress] = data;
            }
            else if (bx.LoAddress < 0)
            {
                (sandbox.ObjectPool[-bx.LoAddress] as Liquid.Collection).Items[bx.HiAddress] = data;
            }
            return data;
        }

        /// <summary>
        /// Writes only the VM's own stack, the one synchronous runs use, and flags the slot as
        /// holding an object id; no process stack is touched.
        /// </summary>
        public void Poke(int sp, int a0)
        {
            vmStack[sp]         = a0;
            vmStackIsObject[sp] = true;
        }

        /// <summary>
        /// Reads a slot of the VM's own stack, for example a value a synchronous Run left at the
        /// top.
        /// </summary>
        public int Peek(int sp)
        {
            return vmStack[sp];
        }

        /// <summary>
        /// Runs one slice of a process and returns a0. With startPC 0 it resumes a scheduled
        /// process from its PCB and stops when its quantum runs out. With any other startPC it runs
        /// code synchronously at that address on the VM's own stack, with id as the current object
        /// and startSP as the stack top. That run has no quantum and stops only on halt, error,
        /// timeout or a return from the outermost function.
        /// </summary>
        public int Run(int id, int startPC = 0, int startSP = 0)
        {
            // All registers are locals for the whole run; only the scheduled path copies them back
            // to the PCB at the end, so in a synchronous run their final values are discarded
            // apart from the returned a0.
            Liquid.Process                         process;
            ProcessControlBlock pcb;

            // pc indexes codeSegment, ds is the object whose DataSpace PointMacro reads, and a0
            // and a1 are the integer accumulators that also carry object, string, long and double
            // handles.
            int     pc, ds, a0, a1;
            // bx records where the last Point instruction aimed, in the encoding saveBX decodes,
            // and b0 holds the value found there or last stored there.
            SmartPointer bx = default(SmartPointer);
            int     pointLoAddress, pointHiAddress;
            int     b0;
            long    c0, c1;
            double  d0, d1;

            // These locals shadow the fields of the same name; the synchronous branch reaches the
            // fields through this explicitly.
            int[] vmStack;
            bool[] vmStackIsObject;
            // S is the stack limit every push checks against, and bp is the base of the current
            // call frame.
            int   sp, bp, S;

            Stack<CallFrame> vmCallStack;

            // a0Lasts is a scratch int reused by many instructions for an operand, index or
            // handle.
            LiquidClass    a0Class;
            int         a0Lasts;
            int         methodIndex;
            FunctionDelegate fn;
            // Per-process tables: stringTable holds string constants, aliasTable maps operand
            // numbers to class or method indexes, stubTable holds native functions, and
            // codeSegment and dataSegment are the bytecode and the global data.
            string[]      stringTable;
            int[]         aliasTable;
            List<FunctionDelegate> stubTable;
            int[]         codeSegment;
            int[]         dataSegment;

            /*     for loop: */
            int untilClockCheck;
            /*     for io loop: */
            bool isQuickWait;
            // Time budget of a scheduled slice, compared with elapsedTime at each clock check; not
            // consulted in synchronous runs.
            long quantum;
            // Time since lastClock as measured at the most recent clock check.
            long  elapsedTime;

            // startPC 0 selects the scheduled mode: every register, the stacks and the limit S
            // come from the PCB, so execution resumes exactly where the previous slice stopped.
            if (startPC == 0)
            {
                // In this mode id must name the process object itself.
                process = sandbox.ObjectPool[id] as Liquid.Process;

                pcb = process.PCB;

                pc = pcb.PC;
                ds = pcb.DS;
                a0 = pcb.A0;
                a1 = pcb.A1;
                bx = pcb.BX;
                b0 = pcb.B0;
                c0 = pcb.C0;
                c1 = pcb.C1;
                d0 = pcb.D0;
                d1 = pcb.D1;

                vmStack         = process.Stack;
                vmStackIsObject = process.StackIsObject;
                vmCallStack     = process.CallStack;

                sp = pcb.SP;
                bp = pcb.BP;
                S  = pcb.SZ;

                // The PCB's ID replaces the argument, so the current object becomes whichever
                // object was active when the slice last stopped, not the process.
                id = pcb.ID;

                // isQuickWait false makes the quantum test at each clock check apply.
                isQuickWait = false;

                // untilClockCheck counts down to the next clock check. Starting at IRQ means the
                // first check comes after 256 instructions.
                untilClockCheck = IRQ;

                quantum = pcb.Quantum;

                elapsedTime = 0;
            }
            else
            {
                // Any other startPC selects the synchronous mode. The process owning object id is
                // borrowed: SaveState keeps its state and ForceState marks it Running for the run,
                // and RestoreState after the loop undoes both.
                process = sandbox.ObjectPool[id].Process;
                process.SaveState();
                process.ForceState(ProcessState.Running);

                pcb = process.PCB;

                // The run starts at the absolute address startPC with every register cleared and
                // id as both the current object and the data segment object.
                pc = startPC;
                ds = id;
                a0 = 0;
                a1 = 0;
                bx.Address = 0;
                b0 = 0;
                c0 = 0;
                c1 = 0;
                d0 = 0;
                d1 = 0;

                vmStack         = this.vmStack;
                vmStackIsObject = this.vmStackIsObject;
                vmCallStack     = this.vmCallStack;
                // A run that ended on an error leaves its frames behind.
                vmCallStack.Clear();

                // bp starts equal to sp, so arguments already pushed below startSP lie at negative
                // offsets from bp.
                sp = startSP;
                bp = sp;
                // The limit comes from the VM's own stack length rather than a PCB size.
                S  = this.vmStack.Length;

                // isQuickWait true exempts this run from the quantum test, so of the clock checks
                // only the timeout test still applies.
                isQuickWait = true;

                untilClockCheck = IRQ;

                quantum = 0;

                elapsedTime = 0;
            }

            // The tables come from the process in both modes, so a synchronous run on an object
            // uses its owning process's code and constants.
            stringTable = process.StringTable;
            aliasTable  = process.AliasTable;
            stubTable   = process.Stubs;
            codeSegment   = process.CodeSpace;
            dataSegment   = process.DataSpace;

            // state is the baseline each native-call instruction refreshes just before calling, so
            // the run can see whether the native code changed the process state.
            ProcessState  state = pcb.State;
            // errorCode keeps at most one error for the run; it is raised once, after the
            // registers are saved or the state restored.
            ErrorCode errorCode = ErrorCode.None;
            // tag carries text into RaiseError; DVal leaves the text it could not parse here, so
            // that error reports it.
            string    tag   = "";

            bool quit = false;

            // The slice's start time is recorded here and on the process; native calls later
            // reload lastClock from process.LastTime.
            long lastClock = Program.AtomicClock;
            process.LastTime  = lastClock;

            // Only in single-step mode, the code segment holding the starting pc is remembered so
            // the loop can stop when execution leaves it.
            var currentCodeSegment = process.SingleStep ? process.GetCodeSegment(pc) : null;

            // Each pass runs one instruction. An instruction that fails or blocks sets quit and
            // leaves pc where the run should report or resume from, and the loop ends after that
            // pass.
            while (!quit)
            {
                /*-----------+
                | Inner loop | Run one quantum:
                +-----------*/

                untilClockCheck--;
                // Checks the clock once every IRQ instructions. A native call sets untilClockCheck
                // to 0, which forces a check on the very next instruction.
                if (untilClockCheck <= 0)
                {
                    untilClockCheck = IRQ;
                    // elapsedTime is only refreshed here, so pcb.Elapsed reports the time up to
                    // the last clock check, not up to the last instruction.
                    elapsedTime = Program.AtomicClock - lastClock;
                    // The timeout bound applies in both modes and ends the run with
                    // ErrorCode.Timeout once 5000000 clock units have passed since lastClock.
                    if (elapsedTime >= 5000000)
                    {
                        errorCode = ErrorCode.Timeout;
                        quit  = true;
                        // This break leaves the while loop directly, before the instruction at pc
                        // runs, so that instruction runs first when the slice resumes.
                        break;
                    }
                    // A scheduled slice ends without an error once its quantum is used up; with a
                    // quantum of 1000 and 1200 elapsed at a check, the run stops and pcb.PC keeps
                    // the next instruction.
                    if (!isQuickWait && elapsedTime >= quantum)
                    {
                        quit = true;
                        break;
                    }
                }

                /*---------------------+
                | Step through trace. |
                +---------------------*/
                if (process.SingleStep && process.GetCodeSegment(pc) != currentCodeSegment)
                {
                    // Single stepping stops as soon as pc has moved into a different code segment,
                    // before that instruction runs.
                    quit = true;
                    break;
                }

                // Each instruction is an opcode word followed by its operands at pc + 1 and pc +
                // 2; every case advances pc past the words it used, which is why pc grows by 1, 2
                // or 3.
                var inst = (pCode)codeSegment[pc];

                /*------------------+
                | The Instructions. |
                +------------------*/

                switch (inst)
                {
                    // Halt sets pc to 0, which the scheduled path after the loop reads as the
                    // process having finished.
                    case pCode.Halt:
                        pc   = 0;
                        quit = true;
                        break;

                    /*-----------+
                    | Miscellany |
                    +-----------*/

                    case pCode.Alloc:
                        // The operand is the number of stack slots to reserve, each set to 0 so
                        // the new slots start cleared.
                        var allocSize = codeSegment[pc + 1];
                        if (allocSize != 0)
                        {
                            // Example: with S 100 and sp 96, an operand of 4 gives 100 and fails
                            // with StackOverflow, while 3 fills slots 97 to 99 and leaves sp at
                            // 99.
                            if (sp + allocSize >= S)
                            {
                                errorCode = ErrorCode.StackOverflow;
                                pc    += 2;
                                quit  = true;
                                break;
                            }
                            for (var i = 1; i <= allocSize; i++)
                            {
                                sp++;
                                vmStack[sp] = 0;
                            }
                        }
                        pc += 2;
                        break;

                    case pCode.DecrSP:
                        // Drops the given number of slots from the stack without reading or
                        // freeing what they hold.
                        sp -= codeSegment[pc + 1];
                        pc += 2;
                        break;

                    // Point
                    case pCode.PointGlobal:
                        // Aims bx at a slot of the process's data segment, LoAddress 0, and loads
                        // its value into b0.
                        pointLoAddress   = 0;
                        pointHiAddress   = codeSegment[pc + 1];
                        bx.LoAddress = pointLoAddress;
                        bx.HiAddress = pointHiAddress;
                        b0           = dataSegment[pointHiAddress];
                        pc        += 2;
                        break;

                    case pCode.PointMacro:
                        // Aims bx at a field of the data segment object ds, which Call and VTable
                        // set to the callee object.
                        pointLoAddress   = ds;
                        pointHiAddress   = codeSegment[pc + 1];
                        bx.LoAddress = pointLoAddress;
                        bx.HiAddress = pointHiAddress;
                        b0           = sandbox.ObjectPool[pointLoAddress].DataSpace[pointHiAddress];
                        pc        += 2;
                        break;

                    case pCode.PointBP:
                        // Stack pointers use LoAddress int.MinValue with HiAddress as an absolute
                        // stack index; here the offset counts from bp, so negative offsets reach
                        // the caller's arguments and positive ones slots pushed after the call.
                        pointLoAddress   = int.MinValue;
                        pointHiAddress   = bp + codeSegment[pc + 1];
                        bx.LoAddress = pointLoAddress;
                        bx.HiAddress = pointHiAddress;
                        b0           = vmStack[pointHiAddress];
                        pc        += 2;
                        break;

                    case pCode.PointSP:
                        // Same as PointBP but relative to the current top: offset 0 is the top
                        // slot, -1 the one below it.
                        pointLoAddress   = int.MinValue;
                        pointHiAddress   = sp + codeSegment[pc + 1];
                        bx.LoAddress = pointLoAddress;
                        bx.HiAddress = pointHiAddress;
                        b0           = vmStack[pointHiAddress];
                        pc        += 2;
                        break;

                    case pCode.PointMicro:
                        // Follows the previous pointer: the value in b0 is taken as an object id,
                        // so consecutive PointMicro instructions walk the fields of nested
                        // objects.
                        pointLoAddress   = b0;
                        pointHiAddress   = codeSegment[pc + 1];
                        bx.LoAddress = pointLoAddress;
                        bx.HiAddress = pointHiAddress;
                        b0           = sandbox.ObjectPool[pointLoAddress].DataSpace[pointHiAddress];
                        pc        += 2;
                        break;

                    case pCode.PointArray:
                        // The element pointers for arrays, matrices, lists and hash tables take
                        // the container from a0 and the index or key from the top of the stack,
                        // which they read but do not pop.
                        if (a0 != 0)
                        {
                            var array = sandbox.ObjectPool[a0] as Liquid.Array;
                            if (array != null)
                            {
                                // An array that was never dimensioned fails with NotDimensioned
                                // before its index is looked at.
                                if (!array.IsDimensioned)
                                {
                                    errorCode = ErrorCode.NotDimensioned;
                                    pc++;
                                    quit  = true;
                                }
                                else
                                {
                                    a0Lasts = vmStack[sp];
                                    // The index must lie in 0 to Capacity - 1; with Capacity 10,
                                    // an index of 10 or -1 stops the run with BadSubscript.
                                    if ((a0Lasts < 0) || (a0Lasts >= array.Capacity))
                                    {
                                        errorCode = ErrorCode.BadSubscript;
                                        pc++;
                                        quit  = true;
                                    }
                                    else
                                    {
                                        // The negated id marks a collection pointer, so a later
                                        // store through saveBX goes to array.Items at this index.
                                        pointLoAddress   = -a0;
                                        pointHiAddress   = a0Lasts;
                                        bx.LoAddress = pointLoAddress;
                                        bx.HiAddress = pointHiAddress;
                                        b0           = array.Items[pointHiAddress];
                                        pc++;
                                    }
                                }
                            }
                            else
                            {
                                errorCode = ErrorCode.NullObject;
                                pc++;
                                quit  = true;
                            }
                        }
                        else
                        {
                            errorCode = ErrorCode.NullObject;
                            pc++;
                            quit  = true;
                        }
                        break;

                    case pCode.PointMatrix:
                        if (a0 != 0)
                        {
                            var matrix = sandbox.ObjectPool[a0] as Liquid.Matrix;
                            if (matrix != null)
                            {
                                // The column is on top of the stack and the row just below it.
                                int column = vmStack[sp];
                                int row = vmStack[sp - 1];
                                if ((column < 0) || (column >= matrix.Width) || (row < 0) || (row >= matrix.Height))
                                {
                                    errorCode = ErrorCode.BadSubscript;
                                    pc++;
                                    quit  = true;
                                }
                                else
                                {
                                    pointLoAddress   = -a0;
                                    // Elements are laid out row by row: with Width 4, row 2 and
                                    // column 3 give index 2 * 4 + 3 = 11.
                                    pointHiAddress   = (row * matrix.Width) + column;
                                    bx.LoAddress = pointLoAddress;
                                    bx.HiAddress = pointHiAddress;
                                    b0           = matrix.Items[pointHiAddress];
                                    pc++;
                                }
                            }
                            else
                            {
                                errorCode = ErrorCode.NullObject;
                                pc++;
                                quit  = true;
                            }
                        }
                        else
                        {
                            errorCode = ErrorCode.NullObject;
                            pc++;
                            quit  = true;
                        }
                        break;

                    case pCode.PointList:
                        if (a0 != 0)
                        {
                            var list = sandbox.ObjectPool[a0] as Liquid.List;
                            if (list != null)
                            {
                                a0Lasts = vmStack[sp];
                                // Lists are bounded by Count, the number of items they hold.
                                if ((a0Lasts < 0) || (a0Lasts >= list.Count))
                                {
                                    errorCode = ErrorCode.BadSubscript;
                                    pc++;
                                    quit  = true;
                                }
                                else
                                {
                                    pointLoAddress   = -a0;
                                    pointHiAddress   = a0Lasts;
                                    bx.LoAddress = pointLoAddress;
                                    bx.HiAddress = pointHiAddress;
                                    b0           = list.Items[pointHiAddress];
                                    pc++;
                                }
                            }
                            else
                            {
                                errorCode = ErrorCode.NullObject;
                                pc++;
                                quit  = true;
                            }
                        }
                        else
                        {
                            errorCode = ErrorCode.NullObject;
                            pc++;
                            quit  = true;
                        }
                        break;

                    case pCode.PointHashTable:
                        if (a0 != 0)
                        {
                            var table = sandbox.ObjectPool[a0] as Liquid.HashTable;
                            if (table != null)
                            {
                                // The top slot holds a string handle whose text is the key; Index
                                // returns -1 when the key is absent.
                                string key = sandbox.GetString(vmStack[sp]);
                                a0Lasts = table.Index(key);
                                if (a0Lasts == -1)
                                {
                                    errorCode = ErrorCode.KeyNotFound;
                                    pc++;
                                    quit  = true;
                                }
                                else
                                {
                                    pointLoAddress   = -a0;
                                    pointHiAddress   = a0Lasts;
                                    bx.LoAddress = pointLoAddress;
                                    bx.HiAddress = pointHiAddress;
                                    b0           = table.Items[pointHiAddress];
                                    pc++;
                                }
                            }
                            else
                            {
                                errorCode = ErrorCode.NullObject;
                                pc++;
                                quit  = true;
                            }
                        }
                        else
                        {
                            errorCode = ErrorCode.NullObject;
                            pc++;
                            quit  = true;
                        }
                        break;

                    case pCode.This:
                        // a0 becomes the current object id, which Call and VTable change for the
                        // callee and EndFunc restores.
                        a0 = id;
                        pc++;
                        break;

                    case pCode.Process:
                        // a0 becomes the process's own id, which calls do not change.
                        a0 = process.ThisId;
                        pc++;
                        break;

                    case pCode.New:
                        // The operand goes through the alias table to a class; the new object is
                        // owned by the current object id, and New returns 0 when it cannot
                        // allocate.
                        a0Lasts = aliasTable[codeSegment[pc + 1]];
                        a0      = sandbox.ObjectFactory.New((LiquidClass)a0Lasts, id);
                        if (a0 == 0)
                        {
                            errorCode = ErrorCode.OutOfMemory;
                            pc    += 2;
                            quit  = true;
                        }
                        else
                        {
                            pc += 2;
                        }
                        break;

                    case pCode.Copy:
                        if (a0 != 0)
                        {
                            // A zero a0 stays zero; otherwise a0 is replaced by the id of the
                            // pool's copy.
                            a0 = sandbox.ObjectPool.Copy(a0);
                        }
                        pc++;
                        break;

                    case pCode.Assign:
                        // The object the slot held is freed before the new id is stored with the
                        // object flag, so Assign releases the previous value of the variable.
                        if (b0 != 0)
                        {
                            sandbox.ObjectPool.Free(b0);
                        }
                        b0 = saveBX(bx, vmStack, vmStackIsObject, dataSegment, a0, true);
                        pc++;
                        break;

                    case pCode.Free:
                        // Freeing zeroes a0, so a second free of the same register does nothing.
                        if (a0 != 0)
                        {
                            sandbox.ObjectPool.Free(a0);
                            a0 = 0;
                        }
                        pc++;
                        break;

                    case pCode.FreeA1:
                        if (a1 != 0)
                        {
                            sandbox.ObjectPool.Free(a1);
                            a1 = 0;
                        }
                        pc++;
                        break;

                    case pCode.FreeOnErr:
                        // The object is freed and the run stopped only when the process has an
                        // error raised and a0 holds an object; with a0 zero the run continues even
                        // after an error.
                        if ((a0 != 0) && process.IsErrorRaised)
                        {
                            sandbox.ObjectPool.Free(a0);
                            a0 = 0;

                            pc++;

                            quit = true;
                        }
                        else
                        {
                            pc++;
                        }
                        break;

                    case pCode.Subclass:
                        // A positive operand is an alias-table index, while zero or a negative
                        // operand is used as the class value itself; the result is stored on the
                        // PCB as SC.
                        if (codeSegment[pc + 1] > 0)
                        {
                            pcb.SC = (LiquidClass)aliasTable[codeSegment[pc + 1]];
                        }
                        else
                        {
                            pcb.SC = (LiquidClass)codeSegment[pc + 1];
                        }
                        pc += 2;
                        break;

                    case pCode.ConvertAs:
                        a0Lasts = aliasTable[codeSegment[pc + 1]];
                        // ConvertAs keeps a0 when IsA accepts it for the class and sets it to 0
                        // otherwise; CheckIs and CheckIsNot below give 1 or 0 instead.
                        a0      = sandbox.ObjectPool.IsA(a0, (LiquidClass)a0Lasts) ? a0 : 0;
                        pc   += 2;
                        break;

                    case pCode.CheckIs:
                        a0Lasts = aliasTable[codeSegment[pc + 1]];
                        a0      = sandbox.ObjectPool.IsA(a0, (LiquidClass)a0Lasts) ? 1 : 0;
                        pc   += 2;
                        break;

                    case pCode.CheckIsNot:
                        a0Lasts = aliasTable[codeSegment[pc + 1]];
                        a0      = sandbox.ObjectPool.IsA(a0, (LiquidClass)a0Lasts) ? 0 : 1;
                        pc   += 2;
                        break;

                    /*-----------+
                    | Integers:
                    +-----------*/

                    case pCode.ConstA0:
                        a0 = codeSegment[pc + 1];
                        pc += 2;
                        break;

                    case pCode.ConstA1:
                        a1 = codeSegment[pc + 1];
                        pc += 2;
                        break;

                    case pCode.LoadA0:
                        // Loads the value found by the last Point instruction, so a Point must
                        // come first.
                        a0 = b0;
                        pc++;
                        break;

                    case pCode.LoadA1:
                        a1 = b0;
                        pc++;
                        break;

                    case pCode.Boolean:
                        // Normalises any nonzero value to 1: -5 becomes 1 and 0 stays 0.
                        if (a0 != 0)
                        {
                            a0 = 1;
                        }
                        pc++;
                        break;

                    case pCode.StoreA0:
                        // Stores a0 at bx and updates b0 to match, so a following LoadA0 sees the
                        // new value without pointing again.
                        b0 = saveBX(bx, vmStack, vmStackIsObject, dataSegment, a0);
                        pc++;
                        break;

                    case pCode.StoreA1:
                        b0 = saveBX(bx, vmStack, vmStackIsObject, dataSegment, a1);
                        pc++;
                        break;

                    case pCode.MoveA0A1:
                        a0 = a1;
                        pc++;
                        break;

                    case pCode.MoveA1A0:
                        a1 = a0;
                        pc++;
                        break;

                    case pCode.PushA0:
                        // sp is raised before the check, so on overflow it is left one past the
                        // last slot as the run stops with StackOverflow.
                        sp++;
                        if (sp >= S)
                        {
                            errorCode = ErrorCode.StackOverflow;
                            pc++;
                            quit = true;
                        }
                        else
                        {
                            vmStack[sp]         = a0;
                            // The flag false marks a plain value; PushA0Obj below does the same
                            // but marks an object id.
                            vmStackIsObject[sp] = false;
                            pc++;
                        }
                        break;

                    case pCode.PushA0Obj:
                        sp++;
                        if (sp >= S)
                        {
                            errorCode = ErrorCode.StackOverflow;
                            pc++;
                            quit = true;
                        }
                        else
                        {
                            vmStack[sp]         = a0;
                            vmStackIsObject[sp] = true;
                            pc++;
                        }
                        break;

                    case pCode.PushA1:
                        sp++;
                        if (sp >= S)
                        {
                            errorCode = ErrorCode.StackOverflow;
                            pc++;
                            quit = true;
                        }
                        else
                        {
                            vmStack[sp]         = a1;
                            vmStackIsObject[sp] = false;
                            pc++;
                        }
                        break;

                    case pCode.PushA1Obj:
                        sp++;
                        if (sp >= S)
                        {
                            errorCode = ErrorCode.StackOverflow;
                            pc++;
                            quit = true;
                        }
                        else
                        {
                            vmStack[sp]         = a1;
                            vmStackIsObject[sp] = true;
                            pc++;
                        }
                        break;

                    case pCode.PopA0:
                        // Pops read the slot and lower sp without clearing it.
                        a0 = vmStack[sp];
                        sp--;
                        pc++;
                        break;

                    case pCode.PopA1:
                        a1 = vmStack[sp];
                        sp--;
                        pc++;
                        break;

                    case pCode.MoveA0D0:
                        // The cast truncates toward zero: 3.9 becomes 3 and -3.9 becomes -3.
                        a0 = (int)d0;
                        pc++;
                        break;

                    case pCode.MoveA1D1:
                        a1 = (int)d1;
                        pc++;
                        break;

                    case pCode.NegA0:
                        a0 = -a0;
                        pc++;
                        break;

                    case pCode.NegA1:
                        a1 = -a1;
                        pc++;
                        break;

                    case pCode.NotA0:
                        // Bitwise complement: 0 becomes -1 and 5 becomes -6.
                        a0 = ~a0;
                        pc++;
                        break;

                    case pCode.NotA1:
                        a1 = ~a1;
                        pc++;
                        break;

                    case pCode.IncA0:
                        a0++;
                        pc++;
                        break;

                    case pCode.IncA1:
                        a1++;
                        pc++;
                        break;

                    case pCode.DecA0:
                        a0--;
                        pc++;
                        break;

                    case pCode.DecA1:
                        a1--;
                        pc++;
                        break;

                    case pCode.Abs:
                        a0 = Math.Abs(a0);
                        pc++;
                        break;

                    case pCode.Sign:
                        // Math.Sign gives -1, 0 or 1.
                        a0 = Math.Sign(a0);
                        pc++;
                        break;

                    case pCode.Add:
                        // Binary integer instructions take the left operand in a0 and the right in
                        // a1 and leave the result in a0.
                        a0 += a1;
                        pc++;
                        break;

                    case pCode.Sub:
                        a0 -= a1;
                        pc++;
                        break;

                    case pCode.Mod:
                        // The remainder keeps the sign of a0: -7 % 3 gives -1 and 7 % -3 gives 1.
                        // A zero divisor stops the run with DivisionByZero and pc past the
                        // instruction.
                        if (a1 == 0) { errorCode = ErrorCode.DivisionByZero; quit = true; } else a0 %= a1;
                        pc++;
                        break;

                    case pCode.Mult:
                        a0 *= a1;
                        pc++;
                        break;

                    case pCode.Div:
                        // Div and Mod test for a zero divisor and report DivisionByZero.
                        if (a1 == 0)
                        {
                            errorCode = ErrorCode.DivisionByZero;
                            pc++;
                            quit  = true;
                        }
                        else
                        {
                            // Integer division truncates toward zero: -7 / 2 gives -3.
                            a0 /= a1;
                            pc++;
                        }
                        break;

                    case pCode.Power:
                        // Computed in double and truncated back: 2 to the 10 gives 1024, and 2 to
                        // the -1 gives 0.5, which becomes 0.
                        a0 = (int)Math.Pow(a0, a1);
                        pc++;
                        break;

                    case pCode.Shl:
                        // For int, C# uses only the low five bits of the shift count, so a count
                        // of 33 shifts by 1.
                        a0 = a0 << a1;
                        pc++;
                        break;

                    case pCode.Shr:
                        // The right shift is arithmetic: -8 >> 1 gives -4.
                        a0 = a0 >> a1;
                        pc++;
                        break;

                    case pCode.ShlConst:
                        a0 = a0 << codeSegment[pc + 1];
                        pc += 2;
                        break;

                    case pCode.ShrConst:
                        a0 = a0 >> codeSegment[pc + 1];
                        pc += 2;
                        break;

                    case pCode.Equal:
                        // Comparisons write 1 or 0 into a0, the register JumpFalse and JumpTrue
                        // test.
                        a0 = (a0 == a1) ? 1 : 0;
                        pc++;
                        break;

                    case pCode.NotEqual:
                        a0 = (a0 != a1) ? 1 : 0;
                        pc++;
                        break;

                    case pCode.Less:
                        a0 = (a0 < a1) ? 1 : 0;
                        pc++;
                        break;

                    case pCode.LessEqual:
                        a0 = (a0 <= a1) ? 1 : 0;
                        pc++;
                        break;

                    case pCode.Greater:
                        a0 = (a0 > a1) ? 1 : 0;
                        pc++;
                        break;

                    case pCode.GreaterEqual:
                        a0 = (a0 >= a1) ? 1 : 0;
                        pc++;
                        break;

                    case pCode.And:
                        // And, Or and Xor are bitwise; LAnd, LOr and LXor below treat any nonzero
                        // value as true and return 1 or 0.
                        a0 = (a0 & a1);
                        pc++;
                        break;

                    case pCode.Or:
                        a0 = (a0 | a1);
                        pc++;
                        break;

                    case pCode.Xor:
                        a0 = (a0 ^ a1);
                        pc++;
                        break;

                    case pCode.LNot:
                        a0 = (a0 != 0) ? 0 : 1;
                        pc++;
                        break;

                    case pCode.LAnd:
                        a0 = ((a0 != 0) && (a1 != 0)) ? 1 : 0;
                        pc++;
                        break;

                    case pCode.LOr:
                        a0 = ((a0 != 0) || (a1 != 0)) ? 1 : 0;
                        pc++;
                        break;

                    case pCode.LXor:
                        // True when exactly one operand is nonzero: 5 and 0 give 1, while 5 and 3
                        // give 0.
                        a0 = (((a0 != 0) || (a1 != 0)) && !((a0 != 0) && (a1 != 0))) ? 1 : 0;
                        pc++;
                        break;

                    /*-----------+
                    | Doubles:   |
                    +-----------*/

                    case pCode.DConstD0Float:
                        // A float constant fits in one code word and is converted by
                        // Util.Int2Float; DConstD0 further on uses two words for a full double.
                        d0       = Util.Int2Float(codeSegment[pc + 1]);
                        pc    += 2;
                        break;

                    case pCode.DConstD1Float:
                        d1       = Util.Int2Float(codeSegment[pc + 1]);
                        pc    += 2;
                        break;

                    case pCode.DLoadD0Float:
                        // The Float forms treat b0 as an encoded float, while the Int forms
                        // convert b0 as an integer value.
                        d0        = Util.Int2Float(b0);
                        pc++;
                        break;

                    case pCode.DLoadD0Int:
                        d0 = b0;
                        pc++;
                        break;

                    case pCode.DLoadD1Float:
                        d1        = Util.Int2Float(b0);
                        pc++;
                        break;

                    case pCode.DLoadD1Int:
                        d1 = b0;
                        pc++;
                        break;

                    case pCode.DStoreD0Float:
                        // d0 is narrowed to float and encoded with Util.Float2Int into one int
                        // slot, so the stored value has only float precision.
                        b0   = saveBX(bx, vmStack, vmStackIsObject, dataSegment, Util.Float2Int((float)d0));
                        pc++;
                        break;

                    case pCode.DStoreD1Float:
                        b0   = saveBX(bx, vmStack, vmStackIsObject, dataSegment, Util.Float2Int((float)d1));
                        pc++;
                        break;

                    case pCode.MoveD0D1:
                        d0 = d1;
                        pc++;
                        break;

                    case pCode.MoveD1D0:
                        d1 = d0;
                        pc++;
                        break;

                    case pCode.DPushD0Float:
                        // Float pushes put the encoded value straight on the stack with no pool
                        // handle, unlike DPushD0, which allocates one.
                        sp++;
                        if (sp >= S)
                        {
                            errorCode = ErrorCode.StackOverflow;
                            pc++;
                            quit = true;
                        }
                        else
                        {
                            vmStack[sp] = Util.Float2Int((float)d0);
                            pc++;
                        }
                        break;

                    case pCode.DPushD1Float:
                        sp++;
                        if (sp >= S)
                        {
                            errorCode = ErrorCode.StackOverflow;
                            pc++;
                            quit = true;
                        }
                        else
                        {
                            vmStack[sp] = Util.Float2Int((float)d1);
                            pc++;
                        }
                        break;

                    case pCode.DPopD0Float:
                        // Pops decode the slot with Util.Int2Float; there is no handle to free.
                        d0         = Util.Int2Float(vmStack[sp]);
                        sp--;
                        pc++;
                        break;

                    case pCode.DPopD1Float:
                        d1         = Util.Int2Float(vmStack[sp]);
                        sp--;
                        pc++;
                        break;

                    case pCode.MoveD0A0:
                        d0 = a0;
                        pc++;
                        break;

                    case pCode.MoveD1A1:
                        d1 = a1;
                        pc++;
                        break;

                    case pCode.DNegD0:
                        d0 = -d0;
                        pc++;
                        break;

                    case pCode.DNegD1:
                        d1 = -d1;
                        pc++;
                        break;

                    case pCode.DIncD0:
                        d0 = d0 + 1;
                        pc++;
                        break;

                    case pCode.DIncD1:
                        d1 = d1 + 1;
                        pc++;
                        break;

                    case pCode.DDecD0:
                        d0 = d0 - 1;
                        pc++;
                        break;

                    case pCode.DDecD1:
                        d1 = d1 - 1;
                        pc++;
                        break;

                    case pCode.DInt:
                        // Drops the fraction but keeps d0 a double: 3.7 becomes 3 and -3.7 becomes
                        // -3.
                        d0 = (int)d0;
                        pc++;
                        break;

                    case pCode.DAbs:
                        d0 = Math.Abs(d0);
                        pc++;
                        break;

                    case pCode.DSign:
                        d0 = Math.Sign(d0);
                        pc++;
                        break;

                    case pCode.DVal:
                        // Consumes the string handle in a0: its text goes to tag, and the handle
                        // is freed and a0 cleared before parsing.
                        tag = sandbox.StringPool[a0];
                        sandbox.StringPool.Free(a0);
                        a0 = 0;
                        // Empty text gives 0. Otherwise double.TryParse reads the text with the
                        // current culture, and a failure stops the run with Denied.
                        if (tag != "")
                        {
                            if (!double.TryParse(tag, out d0))
                            {
                                errorCode = ErrorCode.Denied;
                                pc++;
                                quit  = true;
                                break;
                            }
                        }
                        else
                        {
                            d0 = 0;
                        }
                        pc++;
                        break;

                    case pCode.DFrac:
                        // The fraction keeps the sign of d0: 3.75 gives 0.75 and -3.75 gives
                        // -0.75.
                        d0 = d0 - Math.Truncate(d0);
                        pc++;
                        break;

                    case pCode.DCeiling:
                        d0 = Math.Ceiling(d0);
                        pc++;
                        break;

                    case pCode.DFloor:
                        d0 = Math.Floor(d0);
                        pc++;
                        break;

                    case pCode.DRound:
                        // Math.Round with no mode rounds halves to even: 2.5 gives 2 and 3.5 gives
                        // 4.
                        d0 = Math.Round(d0);
                        pc++;
                        break;

                    case pCode.DTruncate:
                        d0 = Math.Truncate(d0);
                        pc++;
                        break;

                    case pCode.DTan:
                        d0 = Math.Tan(d0);
                        pc++;
                        break;

                    case pCode.DTanh:
                        d0 = Math.Tanh(d0);
                        pc++;
                        break;

                    case pCode.DAtan:
                        d0 = Math.Atan(d0);
                        pc++;
                        break;

                    case pCode.DCos:
                        d0 = Math.Cos(d0);
                        pc++;
                        break;

                    case pCode.DCosh:
                        d0 = Math.Cosh(d0);
                        pc++;
                        break;

                    case pCode.DAcos:
                        d0 = Math.Acos(d0);
                        pc++;
                        break;

                    case pCode.DSin:
                        d0 = Math.Sin(d0);
                        pc++;
                        break;

                    case pCode.DSinh:
                        d0 = Math.Sinh(d0);
                        pc++;
                        break;

                    case pCode.DAsin:
                        d0 = Math.Asin(d0);
                        pc++;
                        break;

                    case pCode.DExp:
                        d0 = Math.Exp(d0);
                        pc++;
                        break;

                    case pCode.DExp2:
                        d0 = Math.Pow(2, d0);
                        pc++;
                        break;

                    case pCode.DExp10:
                        d0 = Math.Pow(10, d0);
                        pc++;
                        break;

                    case pCode.DLog:
                        d0 = Math.Log(d0);
                        pc++;
                        break;

                    case pCode.DLog2:
                        // Logarithm to a given base: log base 2 of 8 gives 3.
                        d0 = Math.Log(d0, 2);
                        pc++;
                        break;

                    case pCode.DLog10:
                        d0 = Math.Log(d0, 10);
                        pc++;
                        break;

                    case pCode.DSq:
                        d0 = d0 * d0;
                        pc++;
                        break;

                    case pCode.DSqrt:
                        d0 = Math.Sqrt(d0);
                        pc++;
                        break;

                    case pCode.DAdd:
                        // Double binaries use d0 and d1 the way the integer forms use a0 and a1,
                        // leaving the result in d0.
                        d0 += d1;
                        pc++;
                        break;

                    case pCode.DSub:
                        d0 -= d1;
                        pc++;
                        break;

                    case pCode.DMod:
                        // The remainder keeps the sign of d0: -7.5 % 2 gives -1.5.
                        d0 %= d1;
                        pc++;
                        break;

                    case pCode.DMult:
                        d0 *= d1;
                        pc++;
                        break;

                    case pCode.DDiv:
                        // Only an exact zero divisor is rejected, stopping the run with
                        // DivisionByZero.
                        if (d1 == 0)
                        {
                            errorCode = ErrorCode.DivisionByZero;
                            pc++;
                            quit  = true;
                        }
                        else
                        {
                            d0 /= d1;
                            pc++;
                        }
                        break;

                    case pCode.DPower:
                        d0 = Math.Pow(d0, d1);
                        pc++;
                        break;

                    case pCode.DEqual:
                        // Double comparisons still write their 1 or 0 into a0 for the jump
                        // instructions.
                        a0 = (d0 == d1) ? 1 : 0;
                        pc++;
                        break;

                    case pCode.DNotEqual:
                        a0 = (d0 != d1) ? 1 : 0;
                        pc++;
                        break;

                    case pCode.DLess:
                        a0 = (d0 < d1) ? 1 : 0;
                        pc++;
                        break;

                    case pCode.DLessEqual:
                        a0 = (d0 <= d1) ? 1 : 0;
                        pc++;
                        break;

                    case pCode.DGreater:
                        a0 = (d0 > d1) ? 1 : 0;
                        pc++;
                        break;

                    case pCode.DGreaterEqual:
                        a0 = (d0 >= d1) ? 1 : 0;
                        pc++;
                        break;

                    /*-----------+
                    | Strings:   |
                    +-----------*/

                    case pCode.WConstA0:
                        // The operand indexes the process's string table; a new pool string with
                        // that text is made, owned by the current object id, and a zero handle
                        // means allocation failed.
                        a0 = sandbox.StringPool.New(id, stringTable[codeSegment[pc + 1]]);
                        if (a0 == 0)
                        {
                            errorCode = ErrorCode.OutOfMemory;
                            pc    += 2;
                            quit  = true;
                        }
                        else
                        {
                            pc += 2;
                        }
                        break;

                    case pCode.WConstA1:
                        a1 = sandbox.StringPool.New(id, stringTable[codeSegment[pc + 1]]);
                        if (a1 == 0)
                        {
                            errorCode = ErrorCode.OutOfMemory;
                            pc    += 2;
                            quit  = true;
                        }
                        else
                        {
                            pc += 2;
                        }
                        break;

                    case pCode.WCloneA0:
                        // The clone gets its own handle owned by the current object, so the
                        // original can be freed separately; a zero handle is left as it is.
                        if (a0 != 0)
                        {
                            a0Lasts = a0;
                            a0      = sandbox.StringPool.Copy(id, a0Lasts);
                            if (a0 == 0)
                            {
                                errorCode = ErrorCode.OutOfMemory;
                                pc++;
                                quit  = true;
                                break;
                            }
                        }
                        pc++;
                        break;

                    case pCode.WCloneA1:
                        if (a1 != 0)
                        {
                            a0Lasts = a1;
                            a1      = sandbox.StringPool.Copy(id, a0Lasts);
                            if (a1 == 0)
                            {
                                errorCode = ErrorCode.OutOfMemory;
                                pc++;
                                quit  = true;
                                break;
                            }
                        }
                        pc++;
                        break;

                    case pCode.WJoin:
                        // Appends the text of a1 to a0, first making a new empty string when a0 is
                        // zero; a1 itself stays allocated.
                        if (a1 != 0)
                        {
                            if (a0 == 0)
                            {
                                a0 = sandbox.StringPool.New(id);
                                if (a0 == 0)
                                {
                                    errorCode = ErrorCode.OutOfMemory;
                                    pc++;
                                    quit  = true;
                                    break;
                                }
                            }
                            sandbox.StringPool.Add(a0, sandbox.StringPool[a1]);
                        }
                        pc++;
                        break;

                    case pCode.WStrA0:
                        // Replaces the number in a0 by a handle to its text, so 42 becomes a
                        // handle to "42".
                        a0 = sandbox.StringPool.New(id, Convert.ToString(a0));
                        if (a0 == 0)
                        {
                            errorCode = ErrorCode.OutOfMemory;
                            pc++;
                            quit  = true;
                        }
                        else
                        {
                            pc++;
                        }
                        break;

                    case pCode.WStrD0Float:
                        // d0 is narrowed to float before formatting, so the text has float
                        // precision; WStrD0 further on formats the full double.
                        a0 = sandbox.StringPool.New(id, Convert.ToString((float)d0));
                        if (a0 == 0)
                        {
                            errorCode = ErrorCode.OutOfMemory;
                            pc++;
                            quit  = true;
                        }
                        else
                        {
                            pc++;
                        }
                        break;

                    case pCode.WAdopt:
                        if (a0 != 0)
                        {
                            // Makes the current object the owner of the string.
                            sandbox.StringPool.SetParent(a0, id);
                        }
                        pc++;
                        break;

                    case pCode.Adopt:
                        // Moves ownership of the object to the current object, as WAdopt does for
                        // a string; the compiler emits it at the end of every Clone method.
                        if (a0 != 0)
                        {
                            sandbox.ObjectPool.SetParent(a0, id);
                        }
                        pc++;
                        break;

                    case pCode.WAssign:
                        // The string previously at bx is freed before the new handle is stored,
                        // and the slot is not flagged as an object.
                        if (b0 != 0)
                        {
                            sandbox.StringPool.Free(b0);
                            b0 = 0;
                        }
                        b0       = saveBX(bx, vmStack, vmStackIsObject, dataSegment, a0);
                        pc += 1;
                        break;

                    case pCode.WFree:
                        if (a0 != 0)
                        {
                            sandbox.StringPool.Free(a0);
                            a0 = 0;
                        }
                        pc++;
                        break;

                    case pCode.WFreeA1:
                        if (a1 != 0)
                        {
                            sandbox.StringPool.Free(a1);
                            a1 = 0;
                        }
                        pc++;
                        break;

                    case pCode.WEqual:
                        // string.Compare with two strings compares by the current culture; 0 means
                        // equal, and a negative result means the text of a0 sorts first.
                        a0 = (string.Compare(sandbox.StringPool[a0], sandbox.StringPool[a1]) == 0) ? 1 : 0;
                        pc++;
                        break;

                    case pCode.WNotEqual:
                        a0 = (string.Compare(sandbox.StringPool[a0], sandbox.StringPool[a1]) != 0) ? 1 : 0;
                        pc++;
                        break;

                    case pCode.WLess:
                        a0 = (string.Compare(sandbox.StringPool[a0], sandbox.StringPool[a1]) < 0) ? 1 : 0;
                        pc++;
                        break;

                    case pCode.WGreater:
                        a0 = (string.Compare(sandbox.StringPool[a0], sandbox.StringPool[a1]) > 0) ? 1 : 0;
                        pc++;
                        break;

                    /*------------+
                    | Flow-of-Control:
                    +------------*/

                    case pCode.Jump:
                        // Offsets count from the end of the two-word instruction: at pc 10 an
                        // offset of 5 goes to 17, and -2 returns to the Jump itself.
                        a0Lasts = codeSegment[pc + 1];
                        pc   += a0Lasts + 2;
                        break;

                    case pCode.JumpFalse:
                        // Jumps when a0 is zero, the result of a false comparison; otherwise it
                        // steps over the operand.
                        if (a0 == 0)
                        {
                            a0Lasts = codeSegment[pc + 1];
                            pc   += a0Lasts + 2;
                        }
                        else pc += 2;
                        break;

                    case pCode.JumpTrue:
                        if (a0 != 0)
                        {
                            a0Lasts = codeSegment[pc + 1];
                            pc   += a0Lasts + 2;
                        }
                        else pc += 2;
                        break;

                    case pCode.Gosub:
                        // Gosub keeps its return address on the value stack rather than the call
                        // stack and leaves bp, id and ds alone; Return pops that address into pc.
                        sp++;
                        if (sp >= S)
                        {
                            errorCode = ErrorCode.StackOverflow;
                            pc    += 2;
                            quit  = true;
                        }
                        else
                        {
                            vmStack[sp] = pc + 2;
                            a0Lasts     = codeSegment[pc + 1];
                            pc       += a0Lasts + 2;
                        }
                        break;

                    case pCode.Return:
                        // The top slot must hold the address a Gosub pushed.
                        pc = vmStack[sp];
                        sp--;
                        break;

                    /*--------+
                    | Stubs   |
                    +--------*/

                    case pCode.Stub:
                        // Stub calls a native function chosen through the alias table into
                        // stubTable, passing the object in a0 and its class; a zero a0 stops the
                        // run with NullObject.
                        if (a0 == 0)
                        {
                            errorCode = ErrorCode.NullObject;
                            pc    += 2;
                            quit  = true;
                        }
                        else
                        {
                            // The address of this instruction is recorded on the PCB as LastPC,
                            // and state is sampled just before the call.
                            pcb.LastPC   = pc;
                            a0Class      = sandbox.ObjectPool.GetLiquidClass(a0);
                            methodIndex  = aliasTable[codeSegment[pc + 1]];
                            fn           = stubTable[methodIndex];
                            state        = pcb.State;
                            // The native function gets the live stack and sp by reference, so it
                            // can pop arguments and push results; an error it raises stops the run
                            // with pc past the instruction.
                            fn(sandbox, process, a0Class, a0, vmStack, ref sp);
                            if (process.IsErrorRaised)
                            {
                                pc   += 2;
                                quit = true;
                            }
                            else
                            {
                                // Native code may block or take a long time. untilClockCheck 0
                                // forces a clock check next, and lastClock is taken from the process so
                                // time spent waiting is not counted.
                                untilClockCheck = 0;
                                lastClock = process.LastTime;
                                // A synchronous run cannot switch context, so any state change
                                // made by the native code is reported as BadContextSwitch.
                                if (startPC != 0 && pcb.State != state)
                                {
                                    errorCode = ErrorCode.BadContextSwitch;
                                    pc    += 2;
                                    quit  = true;
                                }
                                else if (pcb.State == ProcessState.Suspended)
                                {
                                    // Suspended: the call has completed, so pc moves past it and
                                    // the slice ends.
                                    pc += 2;
                                    quit = true;
                                }
                                else if (pcb.State != ProcessState.Running)
                                {
                                    // Any other state that is not Running ends the slice without
                                    // moving pc, so the same instruction runs again when the
                                    // process resumes.
                                    quit  = true;
                                }
                                else
                                {
                                    pc += 2;
                                }
                            }
                        }
                        break;

                    case pCode.Call:
                        // Call reaches bytecode by an offset relative to the end of the
                        // instruction, with the object in a0 as the callee.
                        if (a0 == 0)
                        {
                            errorCode = ErrorCode.NullObject;
                            pc    += 2;
                            quit  = true;
                        }
                        else if (vmCallStack.Count == Program.VM_CALL_STACK_SIZE)
                        {
                            // Call depth is capped at Program.VM_CALL_STACK_SIZE frames.
                            errorCode = ErrorCode.StackOverflow;
                            pc    += 2;
                            quit  = true;
                        }
                        else
                        {
                            // The frame saves the caller's bp, id and ds and the return address pc
                            // + 2; EndFunc restores them but leaves sp where the callee left it.
                            var callFrame = new CallFrame()
                                            {
                                                BP = bp, ID = id, DS = ds, PC = pc + 2
                                            };
                            vmCallStack.Push(callFrame);

                            // The callee's frame starts at the current top, so arguments the
                            // caller pushed lie at bp - 1, bp - 2 and below for PointBP.
                            bp    =  sp;
                            id    =  a0;
                            ds    =  a0;
                            a0Lasts = codeSegment[pc + 1];
                            pc    += a0Lasts + 2;
                        }
                        break;

                    case pCode.VTable:
                        // VTable looks the method up through the runtime class of the object in
                        // a0, so the code that runs depends on that object.
                        if (a0 == 0)
                        {
                            errorCode = ErrorCode.NullObject;
                            pc    += 2;
                            quit  = true;
                        }
                        else
                        {
                            pcb.LastPC     = pc;
                            a0Class        = sandbox.ObjectPool.GetLiquidClass(a0);
                            methodIndex    = aliasTable[codeSegment[pc + 1]];
                            // A method with a native delegate runs in place as Stub does;
                            // otherwise its bytecode Address is used.
                            fn             = (FunctionDelegate)sandbox.ClassPool[a0Class].Methods[methodIndex].Target.FunctionDelegate;
                            if (fn != null)
                            {
                                state = pcb.State;
                                fn(sandbox, process, a0Class, a0, vmStack, ref sp);
                                if (process.IsErrorRaised)
                                {
                                    pc   += 2;
                                    quit = true;
                                }
                                else
                                {
                                    untilClockCheck = 0;
                                    lastClock = process.LastTime;

                                    if (startPC != 0 && pcb.State != state)
                                    {
                                        errorCode = ErrorCode.BadContextSwitch;
                                        pc    += 2;
                                        quit  = true;
                                    }
                                    else if (pcb.State == ProcessState.Suspended)
                                    {
                                        pc   += 2;
                                        quit = true;
                                    }
                                    else if (pcb.State != ProcessState.Running)
                                    {
                                        quit = true;
                                    }
                                    else
                                    {
                                        pc += 2;
                                    }
                                }
                            }
                            else
                            {
                                a0Lasts = sandbox.ClassPool[a0Class].Methods[methodIndex].Target.Address;
                                // Address is absolute, unlike the offset Call uses; an Address of
                                // 0 is treated as nothing to run, and the instruction is skipped
                                // with a0 unchanged.
                                if (a0Lasts != 0)
                                {
                                    if (vmCallStack.Count == Program.VM_CALL_STACK_SIZE)
                                    {
                                        errorCode = ErrorCode.StackOverflow;
                                        pc    += 2;
                                        quit  = true;
                                    }
                                    else
                                    {
                                        var callFrame = new CallFrame()
                                                        {
                                                            BP = bp, ID = id, DS = ds, PC = pc + 2
                                                        };
                                        vmCallStack.Push(callFrame);

                                        bp = sp;
                                        id = a0;
                                        ds = a0;
                                        pc = a0Lasts;
                                    }
                                }
                                else
                                {
                                    pc += 2;
                                }
                            }
                        }
                        break;

                    // StubClass and CallClass are three words long; StubClass reads only its
                    // method operand at pc + 2.
                    case pCode.StubClass:
                        if (a0 == 0)
                        {
                            errorCode = ErrorCode.NullObject;
                            pc    += 3;
                            quit  = true;
                        }
                        else
                        {
                            pcb.LastPC   = pc;
                            a0Class      = sandbox.ObjectPool.GetLiquidClass(a0);
                            methodIndex  = aliasTable[codeSegment[pc + 2]];
                            fn           = stubTable[methodIndex];
                            state        = pcb.State;
                            fn(sandbox, process, a0Class, a0, vmStack, ref sp);
                            if (process.IsErrorRaised)
                            {
                                pc   += 3;
                                quit = true;
                            }
                            else
                            {
                                untilClockCheck = 0;
                                lastClock = process.LastTime;

                                if (startPC != 0 && pcb.State != state)
                                {
                                    errorCode = ErrorCode.BadContextSwitch;
                                    pc    += 3;
                                    quit  = true;
                                }
                                else if (pcb.State == ProcessState.Suspended)
                                {
                                    pc   += 3;
                                    quit = true;
                                }
                                else if (pcb.State != ProcessState.Running)
                                {
                                    quit = true;
                                }
                                else
                                {
                                    pc += 3;
                                }
                            }
                        }
                        break;

                    // CallClass takes its offset from pc + 2 and counts it from the end of the
                    // three-word instruction.
                    case pCode.CallClass:
                        if (a0 == 0)
                        {
                            errorCode = ErrorCode.NullObject;
                            pc    += 3;
                            quit  = true;
                        }
                        else if (vmCallStack.Count == Program.VM_CALL_STACK_SIZE)
                        {
                            errorCode = ErrorCode.StackOverflow;
                            pc    += 3;
                            quit  = true;
                        }
                        else
                        {
                            var callFrame = new CallFrame()
                                            {
                                                BP = bp, ID = id, DS = ds, PC = pc + 3
                                            };
                            vmCallStack.Push(callFrame);

                            bp     =  sp;
                            id     =  a0;
                            ds     =  a0;
                            a0Lasts =  codeSegment[pc + 2];
                            pc     += a0Lasts + 3;
                        }
                        break;

                    case pCode.VTableClass:
                        if (a0 == 0)
                        {
                            errorCode = ErrorCode.NullObject;
                            pc    += 3;
                            quit  = true;
                        }
                        else
                        {
                            pcb.LastPC     = pc;
                            // VTableClass takes the class from its first operand instead of asking
                            // the object, and the method index from its second.
                            a0Class        = (LiquidClass)aliasTable[codeSegment[pc + 1]];
                            methodIndex    = aliasTable[codeSegment[pc + 2]];
                            fn             = (FunctionDelegate)sandbox.ClassPool[a0Class].Methods[methodIndex].Target.FunctionDelegate;
                            if (fn != null)
                            {
                                state = pcb.State;
                                fn(sandbox, process, a0Class, a0, vmStack, ref sp);
                                if (process.IsErrorRaised)
                                {
                                    pc   += 3;
                                    quit = true;
                                }
                                else
                                {
                                    untilClockCheck = 0;
                                    lastClock = process.LastTime;

                                    if (startPC != 0 && pcb.State != state)
                                    {
                                        errorCode = ErrorCode.BadContextSwitch;
                                        pc    += 3;
                                        quit  = true;
                                    }
                                    else if (pcb.State == ProcessState.Suspended)
                                    {
                                        pc   += 3;
                                        quit = true;
                                    }
                                    else if (pcb.State != ProcessState.Running)
                                    {
                                        quit  = true;
                                    }
                                    else
                                    {
                                        pc += 3;
                                    }
                                }
                            }
                            else
                            {
                                a0Lasts = sandbox.ClassPool[a0Class].Methods[methodIndex].Target.Address;
                                if (a0Lasts != 0)
                                {
                                    if (vmCallStack.Count == Program.VM_CALL_STACK_SIZE)
                                    {
                                        errorCode = ErrorCode.StackOverflow;
                                        pc    += 3;
                                        quit  = true;
                                    }
                                    else
                                    {
                                        var callFrame = new CallFrame()
                                                        {
                                                            BP = bp, ID = id, DS = ds, PC = pc + 3
                                                        };
                                        vmCallStack.Push(callFrame);

                                        bp = sp;
                                        id = a0;
                                        ds = a0;
                                        pc = a0Lasts;
                                    }
                                }
                                else
                                {
                                    pc += 3;
                                }
                            }
                        }
                        break;

                    case pCode.API:
                        // API calls a native function with LiquidClass.None as the class; a0 is
                        // passed as it is, with no null check.
                        pcb.LastPC   = pc;
                        methodIndex  = aliasTable[codeSegment[pc + 1]];
                        fn           = stubTable[methodIndex];
                        state        = pcb.State;
                        fn(sandbox, process, LiquidClass.None, a0, vmStack, ref sp);
                        if (process.IsErrorRaised)
                        {
                            pc   += 2;
                            quit = true;
                        }
                        else
                        {
                            untilClockCheck = 0;
                            lastClock = process.LastTime;

                            if (startPC != 0 && pcb.State != state)
                            {
                                errorCode = ErrorCode.BadContextSwitch;
                                pc    += 2;
                                quit  = true;
                            }
                            else if (pcb.State == ProcessState.Suspended)
                            {
                                pc   += 2;
                                quit = true;
                            }
                            else if (pcb.State != ProcessState.Running)
                            {
                                quit  = true;
                            }
                            else
                            {
                                pc += 2;
                            }
                        }
                        break;

                    case pCode.EndFunc:
                        // With no frame left this is the return from the outermost function: pc 0
                        // marks the process finished in the scheduled mode, and a synchronous run
                        // ends here.
                        if (vmCallStack.Count == 0)
                        {
                            pc   = 0;
                            quit = true;
                        }
                        else
                        {
                            var frame = vmCallStack.Pop();
                            pc = frame.PC;
                            ds = frame.DS;
                            id = frame.ID;
                            bp = frame.BP;
                        }
                        break;

                        /*-------------+
                        | Small Fixed: |
                        +-------------*/
                    case pCode.Byte:
                        // Keeps the low 8 bits as an unsigned value: 300 gives 44 and -1 gives
                        // 255.
                        a0 = (byte)a0;
                        pc++;
                        break;

                    case pCode.ByteA1:
                        a1 = (byte)a1;
                        pc++;
                        break;

                    case pCode.Short:
                        // Keeps the low 16 bits, signed: 70000 gives 4464 and 40000 gives -25536.
                        a0 = (short)a0;
                        pc++;
                        break;

                    case pCode.ShortA1:
                        a1 = (short)a1;
                        pc++;
                        break;

                    /*-----------+
                    | Quads:     |
                    +-----------*/

                    case pCode.MoveA0C0:
                        a0 = (int)c0;
                        pc++;
                        break;

                    case pCode.MoveA1C1:
                        a1 = (int)c1;
                        pc++;
                        break;

                    case pCode.MoveC0A0:
                        c0 = a0;
                        pc++;
                        break;

                    case pCode.MoveC1A1:
                        c1 = a1;
                        pc++;
                        break;

                    case pCode.MoveD0C0:
                        d0 = c0;
                        pc++;
                        break;

                    case pCode.MoveD1C1:
                        d1 = c1;
                        pc++;
                        break;

                    case pCode.MoveC0D0:
                        c0 = (long)d0;
                        pc++;
                        break;

                    case pCode.MoveC1D1:
                        c1 = (long)d1;
                        pc++;
                        break;

                    case pCode.MoveC0C1:
                        c0 = c1;
                        pc++;
                        break;

                    case pCode.MoveC1C0:
                        c1 = c0;
                        pc++;
                        break;

                    case pCode.WStrC0:
                        // Formats the full 64-bit value of c0.
                        a0 = sandbox.StringPool.New(id, Convert.ToString(c0));
                        if (a0 == 0)
                        {
                            errorCode = ErrorCode.OutOfMemory;
                            pc++;
                            quit  = true;
                        }
                        else
                        {
                            pc++;
                        }
                        break;

                    case pCode.QConstC0:
                        // A 64-bit constant spans two operand words combined by Util.Int2Long,
                        // which makes the instruction three words long.
                        c0 = Util.Int2Long(codeSegment[pc + 1], codeSegment[pc + 2]);
                        pc += 3;
                        break;

                    case pCode.QConstC1:
                        c1 = Util.Int2Long(codeSegment[pc + 1], codeSegment[pc + 2]);
                        pc += 3;
                        break;

                    case pCode.QLoadC0:
                        a0Lasts = b0;
                        // b0 is a handle into the long pool here, unlike QLoadC0Int, which widens
                        // b0 itself.
                        c0      = sandbox.LongPool[a0Lasts];
                        pc++;
                        break;

                    case pCode.QLoadC0Int:
                        c0 = b0;
                        pc++;
                        break;

                    case pCode.QLoadC1:
                        a0Lasts = b0;
                        c1      = sandbox.LongPool[a0Lasts];
                        pc++;
                        break;

                    case pCode.QLoadC1Int:
                        c1 = b0;
                        pc++;
                        break;

                    case pCode.QPushC0:
                        sp++;
                        if (sp >= S)
                        {
                            errorCode = ErrorCode.StackOverflow;
                            pc++;
                            quit = true;
                        }
                        else
                        {
                            // A long does not fit in a stack slot, so the push makes a pool handle
                            // owned by the current object and stores the handle; QPopC0 frees it
                            // again.
                            var v = sandbox.LongPool.New(id, c0);
                            if (v == 0)
                            {
                                errorCode = ErrorCode.OutOfMemory;
                                pc++;
                                quit = true;
                            }
                            else
                            {
                                vmStack[sp] = v;
                                pc++;
                            }
                        }
                        break;

                    case pCode.QPushC1:
                        sp++;
                        if (sp >= S)
                        {
                            errorCode = ErrorCode.StackOverflow;
                            pc++;
                            quit = true;
                        }
                        else
                        {
                            var v = sandbox.LongPool.New(id, c1);
                            if (v == 0)
                            {
                                errorCode = ErrorCode.OutOfMemory;
                                pc++;
                                quit = true;
                            }
                            else
                            {
                                vmStack[sp] = v;
                                pc++;
                            }
                        }
                        break;

                    case pCode.QPopC0:
                        var saveC0   = vmStack[sp];
                        // The value is read before its handle is freed, so each pop releases the
                        // handle its push made.
                        c0           = sandbox.LongPool[saveC0];
                        sandbox.LongPool.Free(saveC0);
                        sp--;
                        pc++;
                        break;

                    case pCode.QPopC1:
                        var saveC1   = vmStack[sp];
                        c1           = sandbox.LongPool[saveC1];
                        sandbox.LongPool.Free(saveC1);
                        sp--;
                        pc++;
                        break;

                    case pCode.QNegC0:
                        c0 = -c0;
                        pc++;
                        break;

                    case pCode.QNegC1:
                        c1 = -c1;
                        pc++;
                        break;

                    case pCode.QNotC0:
                        c0 = ~c0;
                        pc++;
                        break;

                    case pCode.QNotC1:
                        c1 = ~c1;
                        pc++;
                        break;

                    case pCode.QIncC0:
                        c0 = c0 + 1;
                        pc++;
                        break;

                    case pCode.QIncC1:
                        c1 = c1 + 1;
                        pc++;
                        break;

                    case pCode.QDecC0:
                        c0 = c0 - 1;
                        pc++;
                        break;

                    case pCode.QDecC1:
                        c1 = c1 - 1;
                        pc++;
                        break;

                    case pCode.QAbs:
                        c0 = Math.Abs(c0);
                        pc++;
                        break;

                    case pCode.QSign:
                        c0 = Math.Sign(c0);
                        pc++;
                        break;

                    case pCode.QAdd:
                        // Quad binaries use c0 and c1 the way the integer forms use a0 and a1, and
                        // their comparisons write 1 or 0 into a0.
                        c0 += c1;
                        pc++;
                        break;

                    case pCode.QSub:
                        c0 -= c1;
                        pc++;
                        break;

                    case pCode.QMod:
                        // A zero divisor stops the run; otherwise the sign rule is as for int, so
                        // -7 % 3 gives -1.
                        if (c1 == 0) { errorCode = ErrorCode.DivisionByZero; quit = true; } else c0 %= c1;
                        pc++;
                        break;

                    case pCode.QMult:
                        c0 *= c1;
                        pc++;
                        break;

                    case pCode.QDiv:
                        if (c1 == 0)
                        {
                            errorCode = ErrorCode.DivisionByZero;
                            pc++;
                            quit  = true;
                        }
                        else
                        {
                            c0 /= c1;
                            pc++;
                        }
                        break;

                    case pCode.QPower:
                        // Computed in double and truncated back to long.
                        c0 = (long)Math.Pow(c0, c1);
                        pc++;
                        break;

                    case pCode.QShl:
                        // For long, C# uses the low six bits of the shift count, so 65 shifts by
                        // 1.
                        c0 = c0 << (int)c1;
                        pc++;
                        break;

                    case pCode.QShr:
                        c0 = c0 >> (int)c1;
                        pc++;
                        break;

                    case pCode.QShlConst:
                        c0 = c0 << codeSegment[pc + 1];
                        pc += 2;
                        break;

                    case pCode.QShrConst:
                        c0 = c0 >> codeSegment[pc + 1];
                        pc += 2;
                        break;

                    case pCode.QEqual:
                        a0 = (c0 == c1) ? 1 : 0;
                        pc++;
                        break;

                    case pCode.QNotEqual:
                        a0 = (c0 != c1) ? 1 : 0;
                        pc++;
                        break;

                    case pCode.QLess:
                        a0 = (c0 < c1) ? 1 : 0;
                        pc++;
                        break;

                    case pCode.QLessEqual:
                        a0 = (c0 <= c1) ? 1 : 0;
                        pc++;
                        break;

                    case pCode.QGreater:
                        a0 = (c0 > c1) ? 1 : 0;
                        pc++;
                        break;

                    case pCode.QGreaterEqual:
                        a0 = (c0 >= c1) ? 1 : 0;
                        pc++;
                        break;

                    case pCode.QAnd:
                        c0 = (c0 & c1);
                        pc++;
                        break;

                    case pCode.QOr:
                        c0 = (c0 | c1);
                        pc++;
                        break;

                    case pCode.QXor:
                        c0 = (c0 ^ c1);
                        pc++;
                        break;

                    case pCode.QAssign:
                        // The long handle previously at bx is freed and a new handle for c0 is
                        // stored, so the variable holds a fresh handle.
                        if (b0 != 0)
                        {
                            sandbox.LongPool.Free(b0);
                        }
                        var newLong = sandbox.LongPool.New(id, c0);
                        b0        = saveBX(bx, vmStack, vmStackIsObject, dataSegment, newLong);
                        pc++;
                        break;

                    case pCode.QFree:
                        if (a0 != 0)
                        {
                            sandbox.LongPool.Free(a0);
                            a0 = 0;
                        }
                        pc++;
                        break;

                    case pCode.QFreeA1:
                        if (a1 != 0)
                        {
                            sandbox.LongPool.Free(a1);
                            a1 = 0;
                        }
                        pc++;
                        break;

                    case pCode.QBoolean:
                        if (c0 != 0)
                        {
                            c0 = 1;
                        }
                        pc++;
                        break;

                    case pCode.QByte:
                        // QByte, QShort and QInt keep the low 8, 16 or 32 bits of c0, with QShort
                        // and QInt sign-extending the result.
                        c0 = (byte)c0; pc++;
                        break;

                    case pCode.QShort:
                        c0 = (short)c0;
                        pc++;
                        break;

                    case pCode.QInt:
                        c0 = (int)c0;
                        pc++;
                        break;

                    /*-----------+
                    | Doubles:   |
                    +-----------*/

                    case pCode.WStrD0:
                        // Formats the full double, unlike WStrD0Float.
                        a0 = sandbox.StringPool.New(id, Convert.ToString(d0));
                        if (a0 == 0)
                        {
                            errorCode = ErrorCode.OutOfMemory;
                            pc++;
                            quit  = true;
                        }
                        else
                        {
                            pc++;
                        }
                        break;

                    case pCode.DConstD0:
                        // A full double constant takes two operand words combined by
                        // Util.Int2Double.
                        d0 = Util.Int2Double(codeSegment[pc + 1], codeSegment[pc + 2]);
                        pc += 3;
                        break;

                    case pCode.DConstD1:
                        d1 = Util.Int2Double(codeSegment[pc + 1], codeSegment[pc + 2]);
                        pc += 3;
                        break;

                    case pCode.DLoadD0:
                        a0Lasts = b0;
                        // b0 is a double-pool handle; DLoadD0Int64 instead reads b0 as a long-pool
                        // handle and converts the value.
                        d0      = sandbox.DoublePool[a0Lasts];
                        pc++;
                        break;

                    case pCode.DLoadD0Int64:
                        a0Lasts = b0;
                        d0      = sandbox.LongPool[a0Lasts];
                        pc++;
                        break;

                    case pCode.DLoadD1:
                        a0Lasts = b0;
                        d1      = sandbox.DoublePool[a0Lasts];
                        pc++;
                        break;

                    case pCode.DLoadD1Int64:
                        a0Lasts = b0;
                        d1      = sandbox.LongPool[a0Lasts];
                        pc++;
                        break;

                    case pCode.DPushD0:
                        sp++;
                        if (sp >= S)
                        {
                            errorCode = ErrorCode.StackOverflow;
                            pc++;
                            quit = true;
                        }
                        else
                        {
                            // As in QPushC0, the double goes into the pool and only its handle
                            // goes on the stack.
                            var v = sandbox.DoublePool.New(id, d0);
                            if (v == 0)
                            {
                                errorCode = ErrorCode.OutOfMemory;
                                pc++;
                                quit = true;
                            }
                            else
                            {
                                vmStack[sp] = v;
                                pc++;
                            }
                        }
                        break;

                    case pCode.DPushD1:
                        sp++;
                        if (sp >= S)
                        {
                            errorCode = ErrorCode.StackOverflow;
                            pc++;
                            quit = true;
                        }
                        else
                        {
                            var v = sandbox.DoublePool.New(id, d1);
                            if (v == 0)
                            {
                                errorCode = ErrorCode.OutOfMemory;
                                pc++;
                                quit = true;
                            }
                            else
                            {
                                vmStack[sp] = v;
                                pc++;
                            }
                        }
                        break;

                    case pCode.DPopD0:
                        var saveD0   = vmStack[sp];
                        d0           = sandbox.DoublePool[saveD0];
                        sandbox.DoublePool.Free(saveD0);
                        sp--;
                        pc++;
                        break;

                    case pCode.DPopD1:
                        var saveD1   = vmStack[sp];
                        d1           = sandbox.DoublePool[saveD1];
                        sandbox.DoublePool.Free(saveD1);
                        sp--;
                        pc++;
                        break;

                    case pCode.DAssign:
                        if (b0 != 0)
                        {
                            sandbox.DoublePool.Free(b0);
                        }

                        // The old double handle at bx is freed and a new one made from d0, owned
                        // by the current object, is stored.
                        var saveNewDouble = sandbox.DoublePool.New(id, d0);
                        b0       = saveBX(bx, vmStack, vmStackIsObject, dataSegment, saveNewDouble);
                        pc++;
                        break;

                    case pCode.DFree:
                        if (a0 != 0)
                        {
                            sandbox.DoublePool.Free(a0);
                            a0 = 0;
                        }
                        pc++;
                        break;

                    case pCode.DFreeA1:
                        if (a1 != 0)
                        {
                            sandbox.DoublePool.Free(a1);
                            a1 = 0;
                        }
                        pc++;
                        break;

                    case pCode.XChg:
                        // Swaps the top two stack values; sp does not change.
                        Util.Swap(ref vmStack[sp], ref vmStack[sp - 1]); 
                        pc++; break; 

                    case pCode.ShortCircuitAnd:
                        // pc first steps past the opcode. When a0 is zero the right operand cannot
                        // change the result, so it is skipped and a0 stays 0 as the result of the
                        // &&.
                        pc++;
                        if (a0 == 0)
                        {
                            // a nested ShortCircuitAnd in the right operand has its own LAnd
                            int opCode, depth = 1;
                            // The scan moves one whole instruction at a time using its Size from
                            // Program.Microcode, so operand words are never read as opcodes. depth
                            // counts open ShortCircuitAnd instructions and drops at each LAnd,
                            // ending just past the matching LAnd; with a0 0 before the sequence X,
                            // LAnd, both X and the LAnd are skipped.
                            do
                            {
                                opCode = codeSegment[pc];
                                pc += Program.Microcode[opCode].Size;
                                if (opCode == (int)pCode.ShortCircuitAnd) depth++;
                                else if (opCode == (int)pCode.LAnd) depth--;
                            } while (depth > 0);
                        }
                        break;  // skip over right operand; (&&)

                    case pCode.ShortCircuitOr:
                        pc++;
                        // When a0 is nonzero the || is already true, and the right operand up to
                        // the matching LOr is skipped the same way, leaving a0 as it was rather
                        // than 1.
                        if (a0 != 0)
                        {
                            // a nested ShortCircuitOr in the right operand has its own LOr
                            int opCode, depth = 1;
                            do
                            {
                                opCode = codeSegment[pc];
                                pc += Program.Microcode[opCode].Size;
                                if (opCode == (int)pCode.ShortCircuitOr) depth++;
                                else if (opCode == (int)pCode.LOr) depth--;
                            } while (depth > 0);
                        }
                        break; // skip over right operand; (||)

                    case pCode.DValBoolean:
                        // Consumes the string handle in a0: empty text, "0" and "false" give 0 and
                        // any other text gives 1, so "False" gives 1.
                        tag = sandbox.StringPool[a0];
                        sandbox.StringPool.Free(a0);
                        if ((tag == "") || (tag == "0") || (tag == "false"))
                        {
                            a0 = 0;
                        }
                        else
                        {
                            a0 = 1;
                        }
                        pc++;
                        break;

                    case pCode.DValColor:
                        tag = sandbox.StringPool[a0];
                        sandbox.StringPool.Free(a0);
                        // Consumes the string handle in a0 and turns its text into a packed color
                        // value through Sprockets.Color.Cast.
                        a0  = (int)Sprockets.Color.Cast(tag);
                        pc++;
                        break;

                    case pCode.WStrBoolean:
                        // Writes the two words that DValBoolean maps back to 1 and 0.
                        tag = (a0 != 0) ? "true" : "false";
                        a0  = sandbox.StringPool.New(id, tag);
                        if (a0 == 0)
                        {
                            errorCode = ErrorCode.OutOfMemory;
                            pc++;
                            quit  = true;
                        }
                        else
                        {
                            pc++;
                        }
                        break;

                    
                    case pCode.WStrColor:
                        tag = Sprockets.Color.Cast((uint)a0);
                        a0  = sandbox.StringPool.New(id, tag);
                        if (a0 == 0)
                        {
                            errorCode = ErrorCode.OutOfMemory;
                            pc++;
                            quit  = true;
                        }
                        else
                        {
                            pc++;
                        }
                        break;

                    case pCode.CAdd:
                        // Colors travel in a0 and a1 as unsigned packed values combined by
                        // Sprockets.Color, and the result goes back into a0 as an int.
                        a0  = (int)Sprockets.Color.Add((uint)a0, (uint)a1);
                        pc++;
                        break;

                    case pCode.CSub:
                        a0  = (int)Sprockets.Color.Subtract((uint)a0, (uint)a1);
                        pc++;
                        break;

                    case pCode.CMult:
                        a0  = (int)Sprockets.Color.Multiply((uint)a0, (uint)a1);
                        pc++;
                        break;

                    /*--------------+
                    | Enumeration   |
                    +--------------*/

                    case pCode.InitNext:
                        // InitNext and InitStop pass the top stack value to the collection in a0
                        // without popping it; an object that is not a collection fails with
                        // NotInitializable.
                        if (a0 != 0)
                        {
                            var initNextCollection = sandbox.ObjectPool[a0] as Liquid.Collection;
                            if (initNextCollection != null)
                            {
                                initNextCollection.InitNext(vmStack[sp]);
                                pc++;
                            }
                            else
                            {
                                errorCode = ErrorCode.NotInitializable;
                                pc++;
                                quit  = true;
                            }
                        }
                        else
                        {
                            errorCode = ErrorCode.NullObject;
                            pc++;
                            quit  = true;
                        }
                        break;

                    case pCode.InitStop:
                        if (a0 != 0)
                        {
                            var initStopCollection = sandbox.ObjectPool[a0] as Liquid.Collection;
                            if (initStopCollection != null)
                            {
                                initStopCollection.InitStop(vmStack[sp]);
                                pc++;
                            }
                            else
                            {
                                errorCode = ErrorCode.NotInitializable;
                                pc++;
                                quit = true;
                            }
                        }
                        else
                        {
                            errorCode = ErrorCode.NullObject;
                            pc++;
                            quit = true;
                        }
                        break;

                    case pCode.EnumInit:
                        if (a0 != 0)
                        {
                            var enumInitCollection = sandbox.ObjectPool[a0] as Liquid.Collection;
                            if (enumInitCollection != null)
                            {
                                // Starts the collection's enumeration; EnumLoad and EnumNext below
                                // continue it.
                                enumInitCollection.EnumInit();
                                pc++;
                            }
                            else
                            {
                                errorCode = ErrorCode.NotEnumerable;
                                pc++;
                                quit  = true;
                            }
                        }
                        else
                        {
                            errorCode = ErrorCode.NullObject;
                            pc++;
                            quit  = true;
                        }
                        break;

                    case pCode.EnumLoad:
                        if (a0 != 0)
                        {
                            var enumLoadCollection = (sandbox.ObjectPool[a0] as Liquid.Collection);
                            if (enumLoadCollection != null)
                            {
                                pointLoAddress   = a0;
                                // bx is aimed at the current element with a negated id, so stores
                                // write into the collection, and b0 receives the element.
                                pointHiAddress   = enumLoadCollection.EnumLoad();
                                bx.LoAddress = -pointLoAddress;
                                bx.HiAddress = pointHiAddress;
                                b0           = enumLoadCollection.Items[pointHiAddress];
                                pc++;
                            }
                            else
                            {
                                errorCode = ErrorCode.NotEnumerable;
                                pc++;
                                quit  = true;
                            }
                        }
                        else
                        {
                            errorCode = ErrorCode.NullObject;
                            pc++;
                            quit  = true;
                        }
                        break;

                    case pCode.EnumNext:
                        if (a0 != 0)
                        {
                            var enumNextCollection = sandbox.ObjectPool[a0] as Liquid.Collection;
                            if (enumNextCollection != null)
                            {
                                // A collection modified during enumeration stops the run with
                                // CollectionChanged; otherwise a0 is 1 while EnumNext reports
                                // another element and 0 after the last.
                                if (enumNextCollection.IsModified)
                                {
                                    errorCode = ErrorCode.CollectionChanged;
                                    pc++;
                                    quit  = true;
                                    break;
                                }
                                a0 = enumNextCollection.EnumNext() ? 1 : 0;
                                pc++;
                            }
                            else
                            {
                                errorCode = ErrorCode.NotEnumerable;
                                pc++;
                                quit  = true;
                            }
                        }
                        else
                        {
                            errorCode = ErrorCode.NullObject;
                            pc++;
                            quit  = true;
                        }
                        break;

                    case pCode.Fail:
                        // Marks the process failed, stops the run and returns -1 in a0; no error
                        // code is set here.
                        process.Fail();
                        a0   = -1;
                        pc++;
                        quit = true;
                        break;

                    default:
                        // Codes the compiler never emits (DAdopt, QAdopt, Throw, Metadata) stop
                        // the program instead of being read again forever.
                        errorCode = ErrorCode.InternalError;
                        pc++;
                        quit = true;
                        break;
                }

                // With TakeNextBabyStep set, the run ends after every instruction.
                if (process.TakeNextBabyStep)
                {
                    quit = true;
                }
            }

            // The scheduled mode writes every register back to the PCB, so the next Run with
            // startPC 0 resumes at pc.
            if (startPC == 0)
            {
                // pc 0 comes from Halt or from an EndFunc with no frame left.
                if (pc == 0)
                {
                    process.SetState(ProcessState.Finished);
                }

                // pcb.IRQ is set whenever a scheduled slice ends, whatever the reason.
                pcb.IRQ = true;
                pcb.PC = pc;
                pcb.DS = ds;
                pcb.A0 = a0;
                pcb.A1 = a1;
                pcb.BX = bx;
                pcb.B0 = b0;
                pcb.C0 = c0;
                pcb.C1 = c1;
                pcb.D0 = d0;
                pcb.D1 = d1;
                pcb.SP = sp;
                pcb.BP = bp;
                pcb.ID = id;

                // elapsedTime counts only up to the last clock check and is narrowed to int.
                pcb.Elapsed = (int)elapsedTime;
            }
            else
            {
                // A synchronous run puts back the state saved on entry, and its registers are
                // dropped.
                process.RestoreState();
            }

            if (errorCode != ErrorCode.None)
            {
                // The error is raised after the state is saved or restored, with pc as the failing
                // instruction left it and tag holding any text from DVal.
                process.RaiseError(errorCode, tag, pc);
            }

            // Returns a0: the result of a synchronous call, or -1 after Fail.
            return a0;
        }
    }
}
