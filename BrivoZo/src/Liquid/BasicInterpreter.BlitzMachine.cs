/*
 * Compiles Liquid Basic expressions into a list of stack instructions and runs them on a small
 * stack machine, next to the sound and voice statement handlers. gExpr reads tokens by operator
 * precedence and appends pCodes through addInstruction. basicBang and basicBlitz reset the
 * compiler state with initBlitz, fill instructions, end them with Halt and set pc to zero. vm then
 * executes from pc, sharing vmStack, gosubStack, variables and valuePool with the rest of the
 * interpreter; it returns on Halt or, when not atomic, after a time slice, so a later call resumes
 * where it stopped. Errors that helpers report through errorCode become BasicException after each
 * instruction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Speech.Synthesis;
using LiquidCompiler;
using BrivoZo.Properties;
using BrivoZo.Liquid;

using NAudio.Wave;
using static BrivoZo.Liquid.AppletKit;

namespace BrivoZo.Liquid
{
    public partial class BasicInterpreter : AppletKit
    {
        // Access to Liquid Basic's Functions
        void basicSound()
        {
            // Reads a channel number, selects it on the view, then consumes one or more modifier
            // clauses until end of line or a colon, which it leaves unconsumed. gotModifier makes
            // a bare channel with no modifier an error, and any unrecognised token raises the same
            // error. For example, channel 2 followed by load "x" play runs SoundLoad and then
            // SoundPlay on channel 2.
            bool gotModifier = false;
            Value v;
            v = ExprReal();
            // The cast truncates toward zero, so 2.9 selects channel 2.
            int channel = (int)v.Real;

            // The channel is selected before any modifier is read, so every modifier in the
            // statement acts on it.
            basicView.Sound(channel);
            while (true)
            {
                switch (currToken)
                {
                    case Token.EOL:
                    case Token.Colon:
                        if (!gotModifier)
                            throw new BasicException(BasicError.ValidModifierExpected);
                        return;
                    case Token.Load:
                        GetNextToken();
                        v = ExprString();
                        // fileManager.FindMedia turns the name written in the program into the
                        // path handed to SoundLoad.
                        string path = fileManager.FindMedia(v.String);
                        basicView.SoundLoad(path);
                        break;
                    case Token.Play:
                        GetNextToken();
                        basicView.SoundPlay();
                        break;
                    case Token.Pause:
                        GetNextToken();
                        basicView.SoundPause();
                        break;
                    case Token.Resume:
                        GetNextToken();
                        basicView.SoundResume();
                        break;
                    case Token.Stop:
                        GetNextToken();
                        basicView.SoundStop();
                        break;
                    case Token.Volume:
                        GetNextToken();
                        v = ExprReal();
                        // Volume is truncated to an int before it reaches the view; no range is
                        // checked here.
                        int volume = (int)v.Real;
                        basicView.SoundVolume(volume);
                        break;
                    case Token.Free:
                        GetNextToken();
                        basicView.SoundFree();
                        break;
                    default:
                        throw new BasicException(BasicError.ValidModifierExpected);
                }
                // Set after any handled modifier, so the next EOL or colon may end the statement.
                gotModifier = true;
            }
        }

        /// <summary>
        /// Works like basicSound but takes no channel: a loop of Select, Say and Volume clauses, at
        /// least one, ended by EOL or a colon. Say accepts an optional Async keyword before its
        /// string; without it VoiceSay is called, with it VoiceSayAsync.
        /// </summary>
        void basicVoice()
        {
            bool gotModifier = false;
            Value v;
            while (true)
            {
                switch (currToken)
                {
                    case Token.EOL:
                    case Token.Colon:
                        if (!gotModifier)
                            throw new BasicException(BasicError.ValidModifierExpected);
                        return;
                    case Token.Select:
                        GetNextToken();
                        v = ExprString();
                        string voice = v.String;
                        basicView.VoiceSelect(voice);
                        break;
                    case Token.Say:
                        GetNextToken();
                        // Async is only recognised directly after Say, and it is consumed before
                        // the phrase expression is evaluated.
                        bool async = (currToken == Token.Async);
                        if (async)
                            GetNextToken();
                        v = ExprString();
                        string phrase = v.String;
                        if (!async)
                            basicView.VoiceSay(phrase);
                        else
                            basicView.VoiceSayAsync(phrase);
                        break;
                    case Token.Volume:
                        GetNextToken();
                        v = ExprReal();
                        int volume = (int)v.Real;
                        basicView.VoiceVolume(volume);
                        break;
                    default:
                        throw new BasicException(BasicError.ValidModifierExpected);
                }
                gotModifier = true;
            }
        }

        /// <summary>
        /// Turns up to three subscripts into one flat slot in the array's storage. Each declared
        /// dimension needs a subscript from 0 to its bound inclusive, and a subscript given for an
        /// undeclared dimension is rejected. The first subscript varies fastest: slot = i1 +
        /// i2*(D1+1) + i3*(D1+1)*(D2+1). For example, with bounds D1=4 and D2=2, subscripts (3,1)
        /// give 3 + 1*5 = 8.
        /// </summary>
        int calcIndex(Variable variable, int? index1, int? index2 = null, int? index3 = null)
        {
            int index = 0;

            if (variable.Dimension1 != null)
            {
                // The bound is inclusive, so Dimension1 of 4 allows five subscripts, 0 to 4.
                if ((index1 == null) || (index1 < 0) || (index1 > variable.Dimension1))
                    throw new BasicException(BasicError.BadSubscript);

                index = (int)index1;
            }
            else
            {
                if (index1 != null)
                    throw new BasicException(BasicError.BadSubscript);
            }

            if (variable.Dimension2 != null)
            {
                if ((index2 == null) || (index2 < 0) || (index2 > variable.Dimension2))
                    throw new BasicException(BasicError.BadSubscript);

                // The second subscript strides by D1+1 elements, the length of one run of the
                // first dimension.
                index = index + ((int)index2 * (variable.Dimension1 + 1) ?? 0);
            }
            else
            {
                if (index2 != null)
                    throw new BasicException(BasicError.BadSubscript);
            }

            if (variable.Dimension3 != null)
            {
                if ((index3 == null) || (index3 < 0) || (index3 > variable.Dimension3))
                    throw new BasicException(BasicError.BadSubscript);

                // The third subscript strides over a whole (D1+1) by (D2+1) plane.
                index = index + ((int)index3 * (variable.Dimension1 + 1) * (variable.Dimension2 + 1) ?? 0);
            }
            else
            {
                if (index3 != null)
                    throw new BasicException(BasicError.BadSubscript);
            }

            // A final check against Capacity: a computed slot outside the allocated storage raises
            // BadSubscript.
            if ((index < 0) || (index >= variable.Capacity))
                throw new BasicException(BasicError.BadSubscript);

            return index;
        }

        /// <summary>
        /// Fetch-decode-execute loop over instructions, starting at pc. Each case reads the opcode
        /// and operand, works on vmStack and moves pc itself: most cases add one, and jumps assign
        /// it. With atomic false the loop returns after a slice of clock time and leaves pc and the
        /// stacks in place, so the next call continues. With atomic true it runs until Halt or an
        /// error. Binary operations pop the right operand first, then the left.
        /// </summary>
        private void vm(bool atomic = false)
        {
            // A pending break request is consumed here: execution is stopped, chained programs are
            // dropped, and a Break message with the current source line is printed before the done
            // check below.
            if (ctrlC)
            {
                ctrlC = false;
                stop();
                chainedPrograms.Clear();
                printError(($"Break in line {scanner.GetLineNumber(lineMarker)}"));
            }
            // When done is set nothing runs, and blitzed is cleared.
            if (done)
            {
                blitzed = false;
                return;
            }

            // Scratch registers shared by all the cases; each case overwrites them instead of
            // declaring its own.
            string name = "";
            double a = 0, b = 0;
            string c = "", d = "";
            Value value = Value.Zero;
            Value index = Value.Zero;
            int subscript1 = 0, subscript2 = 0, subscript3 = 0;
            int? iDim1 = null;
            int? iDim2 = null;
            int? iDim3 = null;
            Value variable = Value.Zero;
            List<Value> arguments = new List<Value>();

            // Start of this slice. Program.AtomicClock is compared against it after each
            // instruction.
            long startClock = Program.AtomicClock;
            do
            {
                // Running past the last instruction without reaching Halt is reported as
                // UnexpectedEndOfProgram.
                if (pc >= instructions.Count)
                    throw new BasicException(BasicError.UnexpectedEndOfProgram);
                pCode pCode = instructions[pc].pCode;
                Value operand = instructions[pc].Value;
                switch (pCode)
                {
                    case pCode.Kernal:
                        // The Kernal operand indexes into commands, which initCommands fills from
                        // the Command enum; each routine takes its arguments from vmStack.
                        commands[(int)operand.Real]();
                        pc++;
                        break;
                    case pCode.Push:
                        vmStack.Push(operand);
                        pc++;
                        break;
                    case pCode.PushVar:
                        name = operand.String;
                        // Reading an unknown variable creates it, unless declareAll is set. Names
                        // ending in $ start as Value.Empty and all others as zero, so a first read
                        // of X gives 0.
                        if (variables.ContainsKey(name))
                            vmStack.Push(variables[name].Value);
                        else
                        {
                            if (declareAll)
                                throw new BasicException(BasicError.UndeclaredVariable);
                            else if (name[name.Length - 1] == '$')
                            {
                                variable = Value.Empty;
                            }
                            else
                            {
                                variable = Value.Zero;
                            }
                            // Storing the default means the next read finds the variable instead
                            // of creating it again.
                            SetVariable(name, variable);
                            vmStack.Push(variable);
                        }
                        pc++;
                        break;
                    case pCode.PushReservedVar:
                        name = operand.String;
                        // Reserved variables are computed on every read by a function that
                        // receives this interpreter.
                        if (reservedVariables.ContainsKey(name))
                            vmStack.Push(reservedVariables[name](this));
                        else
                            throw new BasicException(BasicError.UndeclaredVariable);
                        pc++;
                        break;
                    case pCode.PushArray:
                        name = operand.String;
                        if (variables.ContainsKey(name))
                        {
                            Variable arrayVariable = variables[name];
                            Array array = arrayVariable.Array;
                            // The single subscript sits on top of the stack and is truncated to an
                            // int.
                            subscript1 = (int)vmStack.Pop().Real;
                            int slot = calcIndex(arrayVariable, subscript1);
                            // GetItem returns a handle into valuePool, not the value itself. A
                            // failed lookup is signalled through the error state, which is cleared
                            // and reported as ArrayNotDimensioned.
                            int handle = array.GetItem(slot);
                            if (IsErrorRaised)
                            {
                                ClearError();
                                throw new BasicException(BasicError.ArrayNotDimensioned);
                            }
                            vmStack.Push(valuePool[handle]);
                        }
                        else
                            throw new BasicException(BasicError.VariableIsNotArray);
                        pc++;
                        break;
                    case pCode.PushMatrix:
                        name = operand.String;
                        if (variables.ContainsKey(name))
                        {
                            Variable arrayVariable = variables[name];
                            Array array = arrayVariable.Array;
                            // Subscripts are popped last-first: the second subscript comes off
                            // before the first.
                            subscript2 = (int)vmStack.Pop().Real;
                            subscript1 = (int)vmStack.Pop().Real;
                            int slot = calcIndex(arrayVariable, subscript1, subscript2);
                            int handle = array.GetItem(slot);
                            if (IsErrorRaised)
                            {
                                ClearError();
                                throw new BasicException(BasicError.ArrayNotDimensioned);
                            }
                            vmStack.Push(valuePool[handle]);
                        }
                        else
                            throw new BasicException(BasicError.VariableIsNotArray);
                        pc++;
                        break;
                    case pCode.PushCube:
                        name = operand.String;
                        if (variables.ContainsKey(name))
                        {
                            Variable arrayVariable = variables[name];
                            Array array = arrayVariable.Array;
                            subscript3 = (int)vmStack.Pop().Real;
                            subscript2 = (int)vmStack.Pop().Real;
                            subscript1 = (int)vmStack.Pop().Real;
                            int slot = calcIndex(arrayVariable, subscript1, subscript2, subscript3);
                            int handle = array.GetItem(slot);
                            if (IsErrorRaised)
                            {
                                ClearError();
                                throw new BasicException(BasicError.ArrayNotDimensioned);
                            }
                            vmStack.Push(valuePool[handle]);
                        }
                        else
                            throw new BasicException(BasicError.VariableIsNotArray);
                        pc++;
                        break;
                    case pCode.Discard:
                        // Drops a value whose result is not used.
                        vmStack.Pop();
                        pc++;
                        break;
                    case pCode.PopVar:
                        name = operand.String;
                        SetVariable(name, vmStack.Pop());
                        pc++;
                        break;
                    case pCode.PopArray:
                        name = operand.String;
                        // For array stores the value is on top, with the subscripts below it; the
                        // last subscript comes off first.
                        value = vmStack.Pop();
                        subscript1 = (int)vmStack.Pop().Real;
                        SetArray(name, value, subscript1);
                        pc++;
                        break;
                    case pCode.PopMatrix:
                        name = operand.String;
                        value = vmStack.Pop();
                        subscript2 = (int)vmStack.Pop().Real;
                        subscript1 = (int)vmStack.Pop().Real;
                        SetArray(name, value, subscript1, subscript2);
                        pc++;
                        break;
                    case pCode.PopCube:
                        name = operand.String;
                        value = vmStack.Pop();
                        subscript3 = (int)vmStack.Pop().Real;
                        subscript2 = (int)vmStack.Pop().Real;
                        subscript1 = (int)vmStack.Pop().Real;
                        SetArray(name, value, subscript1, subscript2, subscript3);
                        pc++;
                        break;
                    case pCode.Negate:
                        a = vmStack.Pop().Real;
                        vmStack.Push(new Value(-a));
                        pc++;
                        break;
                    case pCode.Not:
                        a = vmStack.Pop().Real;
                        // Not is logical, not bitwise: 0 gives 1 and any other value gives 0, so
                        // NOT 5 is 0.
                        vmStack.Push((a == 0) ? Value.One : Value.Zero);
                        pc++;
                        break;
                    case pCode.Or:
                        b = vmStack.Pop().Real;
                        a = vmStack.Pop().Real;
                        // Or, Xor and And truncate both operands to int and combine their bits, so
                        // 6 AND 3 gives 2 and 2.7 OR 1 gives 3.
                        vmStack.Push(new Value((int)a | (int)b));
                        pc++;
                        break;
                    case pCode.Xor:
                        b = vmStack.Pop().Real;
                        a = vmStack.Pop().Real;
                        vmStack.Push(new Value((int)a ^ (int)b));
                        pc++;
                        break;
                    case pCode.And:
                        b = vmStack.Pop().Real;
                        a = vmStack.Pop().Real;
                        vmStack.Push(new Value((int)a & (int)b));
                        pc++;
                        break;
                    case pCode.Equal:
                        b = vmStack.Pop().Real;
                        a = vmStack.Pop().Real;
                        // Comparisons push One for true and Zero for false, the values that
                        // JumpTrue and JumpFalse test.
                        vmStack.Push(a == b ? Value.One : Value.Zero);
                        pc++;
                        break;
                    case pCode.NotEqual:
                        b = vmStack.Pop().Real;
                        a = vmStack.Pop().Real;
                        vmStack.Push(a != b ? Value.One : Value.Zero);
                        pc++;
                        break;
                    case pCode.Less:
                        b = vmStack.Pop().Real;
                        a = vmStack.Pop().Real;
                        vmStack.Push(a < b ? Value.One : Value.Zero);
                        pc++;
                        break;
                    case pCode.Greater:
                        b = vmStack.Pop().Real;
                        a = vmStack.Pop().Real;
                        vmStack.Push(a > b ? Value.One : Value.Zero);
                        pc++;
                        break;
                    case pCode.LessEqual:
                        b = vmStack.Pop().Real;
                        a = vmStack.Pop().Real;
                        vmStack.Push(a <= b ? Value.One : Value.Zero);
                        pc++;
                        break;
                    case pCode.GreaterEqual:
                        b = vmStack.Pop().Real;
                        a = vmStack.Pop().Real;
                        vmStack.Push(a >= b ? Value.One : Value.Zero);
                        pc++;
                        break;
                    case pCode.ShiftLeft:
                        b = vmStack.Pop().Real;
                        a = vmStack.Pop().Real;
                        // Shifts truncate both operands. C# masks an int shift count to its low
                        // five bits, so a shift by 33 acts as a shift by 1.
                        vmStack.Push(new Value((int)a << (int)b));
                        pc++;
                        break;
                    case pCode.ShiftRight:
                        b = vmStack.Pop().Real;
                        a = vmStack.Pop().Real;
                        vmStack.Push(new Value((int)a >> (int)b));
                        pc++;
                        break;
                    case pCode.Add:
                        b = vmStack.Pop().Real;
                        a = vmStack.Pop().Real;
                        vmStack.Push(new Value(a + b));
                        pc++;
                        break;
                    case pCode.Subtract:
                        b = vmStack.Pop().Real;
                        a = vmStack.Pop().Real;
                        vmStack.Push(new Value(a - b));
                        pc++;
                        break;
                    case pCode.Modulus:
                        b = vmStack.Pop().Real;
                        a = vmStack.Pop().Real;
                        // Modulus keeps real operands, and the result takes the sign of the left
                        // operand, so 7.5 MOD 2 gives 1.5 and -7 MOD 2 gives -1.
                        vmStack.Push(new Value(a % b));
                        pc++;
                        break;
                    case pCode.IntegerDivide:
                        b = vmStack.Pop().Real;
                        a = vmStack.Pop().Real;
                        // The divisor is checked after truncation, so 7 \ 0.5 raises
                        // DivisionByZero. The quotient is truncated toward zero, so -7 \ 2 gives
                        // -3.
                        if ((int)b == 0)
                            throw new BasicException(BasicError.DivisionByZero);
                        vmStack.Push(new Value((int)a / (int)b));
                        pc++;
                        break;
                    case pCode.Multiply:
                        b = vmStack.Pop().Real;
                        a = vmStack.Pop().Real;
                        vmStack.Push(new Value(a * b));
                        pc++;
                        break;
                    case pCode.Divide:
                        b = vmStack.Pop().Real;
                        a = vmStack.Pop().Real;
                        // Real division rejects only an exact zero divisor.
                        if (b == 0)
                            throw new BasicException(BasicError.DivisionByZero);
                        vmStack.Push(new Value(a / b));
                        pc++;
                        break;
                    case pCode.Power:
                        b = vmStack.Pop().Real;
                        a = vmStack.Pop().Real;
                        vmStack.Push(new Value(System.Math.Pow(a, b)));
                        pc++;
                        break;
                    case pCode.StringEqual:
                        d = vmStack.Pop().String;
                        c = vmStack.Pop().String;
                        vmStack.Push((c == d) ? Value.One : Value.Zero);
                        pc++;
                        break;
                    case pCode.StringNotEqual:
                        d = vmStack.Pop().String;
                        c = vmStack.Pop().String;
                        vmStack.Push((c != d) ? Value.One : Value.Zero);
                        pc++;
                        break;
                    case pCode.StringLess:
                        d = vmStack.Pop().String;
                        c = vmStack.Pop().String;
                        // String.Compare with no options uses the current culture, so ordering
                        // follows culture rules rather than raw character codes.
                        vmStack.Push(String.Compare(c, d) < 0 ? Value.One : Value.Zero);
                        pc++;
                        break;
                    case pCode.StringGreater:
                        d = vmStack.Pop().String;
                        c = vmStack.Pop().String;
                        vmStack.Push(String.Compare(c, d) > 0 ? Value.One : Value.Zero);
                        pc++;
                        break;
                    case pCode.StringLessEqual:
                        d = vmStack.Pop().String;
                        c = vmStack.Pop().String;
                        vmStack.Push(String.Compare(c, d) <= 0 ? Value.One : Value.Zero);
                        pc++;
                        break;
                    case pCode.StringGreaterEqual:
                        d = vmStack.Pop().String;
                        c = vmStack.Pop().String;
                        vmStack.Push(String.Compare(c, d) >= 0 ? Value.One : Value.Zero);
                        pc++;
                        break;
                    case pCode.Concatenate:
                        d = vmStack.Pop().String;
                        c = vmStack.Pop().String;
                        // Emitted for + on two strings.
                        vmStack.Push(new Value(c + d));
                        pc++;
                        break;
                    case pCode.Dim:
                        name = operand.String;
                        // The dimension count is on top, with the bounds beneath it, last bound
                        // first. For two bounds 4 and 2 the stack holds 4, 2 and then the count 2,
                        // giving iDim1 4 and iDim2 2.
                        int dimensionCount = (int)vmStack.Pop().Real;
                        switch (dimensionCount)
                        {
                            case 1:
                                // Unused dimensions are reset to null, so bounds left over from an
                                // earlier Dim in this call do not carry into this one.
                                iDim3 = null;
                                iDim2 = null;
                                iDim1 = (int)vmStack.Pop().Real;
                                break;
                            case 2:
                                iDim3 = null;
                                iDim2 = (int)vmStack.Pop().Real;
                                iDim1 = (int)vmStack.Pop().Real;
                                break;
                            case 3:
                                iDim3 = (int)vmStack.Pop().Real;
                                iDim2 = (int)vmStack.Pop().Real;
                                iDim1 = (int)vmStack.Pop().Real;
                                break;
                        }
                        DimArray(name, iDim1, iDim2, iDim3);
                        pc++;
                        break;
                    case pCode.ReDim:
                        name = operand.String;
                        dimensionCount = (int)vmStack.Pop().Real;
                        switch (dimensionCount)
                        {
                            case 1:
                                iDim3 = null;
                                iDim2 = null;
                                iDim1 = (int)vmStack.Pop().Real;
                                break;
                            case 2:
                                iDim3 = null;
                                iDim2 = (int)vmStack.Pop().Real;
                                iDim1 = (int)vmStack.Pop().Real;
                                break;
                            case 3:
                                iDim3 = (int)vmStack.Pop().Real;
                                iDim2 = (int)vmStack.Pop().Real;
                                iDim1 = (int)vmStack.Pop().Real;
                                break;
                        }
                        // ReDim reads the same stack layout as Dim. ReDimPreserve differs only in
                        // passing true as the last argument to ReDimArray.
                        ReDimArray(name, iDim1, iDim2, iDim3);
                        pc++;
                        break;
                    case pCode.ReDimPreserve:
                        name = operand.String;
                        dimensionCount = (int)vmStack.Pop().Real;
                        switch (dimensionCount)
                        {
                            case 1:
                                iDim3 = null;
                                iDim2 = null;
                                iDim1 = (int)vmStack.Pop().Real;
                                break;
                            case 2:
                                iDim3 = null;
                                iDim2 = (int)vmStack.Pop().Real;
                                iDim1 = (int)vmStack.Pop().Real;
                                break;
                            case 3:
                                iDim3 = (int)vmStack.Pop().Real;
                                iDim2 = (int)vmStack.Pop().Real;
                                iDim1 = (int)vmStack.Pop().Real;
                                break;
                        }
                        ReDimArray(name, iDim1, iDim2, iDim3, true);
                        pc++;
                        break;
                    case pCode.UnDim:
                        name = operand.String;
                        UnDimArray(name);
                        pc++;
                        break;
                    case pCode.Case:
                        // Pops the test value but only peeks at the selector beneath it, leaving
                        // the selector for the next comparison, and pushes 1 or 0 on top. The
                        // selector's type decides whether the comparison is numeric or string.
                        index = vmStack.Pop();
                        value = vmStack.Peek();
                        if (value.Type == ValueType.Real)
                            vmStack.Push(value.Real == index.Real ? Value.One : Value.Zero);
                        else
                            vmStack.Push(value.String == index.String ? Value.One : Value.Zero);
                        pc++;
                        break;
                    case pCode.For:
                        name = operand.String;
                        if (variables.ContainsKey(name))
                        {
                            // The stack holds the loop limit with the step above it. The step is
                            // popped and pushed back so both remain for Next. The pushed flag is 1
                            // when the loop is finished: with step 1, limit 10 and the variable at
                            // 11 it pushes 1. With a negative step the test is reversed.
                            index = vmStack.Pop();
                            value = vmStack.Peek();
                            vmStack.Push(index);
                            Variable loopVariable = variables[name];
                            double loopValue = loopVariable.Value.Real;
                            // A zero step counts as ascending.
                            if (index.Real >= 0)
                                vmStack.Push((loopValue > value.Real) ? Value.One : Value.Zero);
                            else
                                vmStack.Push((loopValue < value.Real) ? Value.One : Value.Zero);
                        }
                        else
                            throw new BasicException(BasicError.UndeclaredVariable);
                        pc++;
                        break;
                    case pCode.Next:
                        name = operand.String;
                        if (variables.ContainsKey(name))
                        {
                            // Same stack layout as For: the variable is advanced by the step and
                            // stored, and the limit and step stay in place.
                            index = vmStack.Pop();
                            value = vmStack.Peek();
                            vmStack.Push(index);
                            Variable loopVariable = variables[name];
                            double loopValue = loopVariable.Value.Real;
                            loopValue = loopValue + index.Real;
                            SetVariable(name, new Value(loopValue));
                        }
                        else
                            throw new BasicException(BasicError.UndeclaredVariable);
                        pc++;
                        break;
                    case pCode.Jump:
                        // Jump targets are absolute instruction indexes, the numbers that dump
                        // prints.
                        pc = (int)operand.Real;
                        break;
                    case pCode.JumpTrue:
                        // JumpTrue pops its condition; zero falls through to the next instruction.
                        if (vmStack.Pop().Real == 0)
                            pc++;
                        else
                            pc = (int)operand.Real;
                        break;
                    case pCode.JumpFalse:
                        // JumpFalse branches on zero, which is what a false comparison pushes.
                        if (vmStack.Pop().Real != 0)
                            pc++;
                        else
                            pc = (int)operand.Real;
                        break;
                    case pCode.Gosub:
                        // The return stack holds at most 64 addresses; a Gosub at that depth
                        // raises GosubStackOverflow.
                        if (gosubStack.Count == 64)
                            throw new BasicException(BasicError.GosubStackOverflow);
                        // pc + 1 is stored so that Return resumes at the instruction after the
                        // Gosub.
                        gosubStack.Push(pc + 1);
                        pc = (int)operand.Real;
                        break;
                    case pCode.Return:
                        if (gosubStack.Count == 0)
                            throw new BasicException(BasicError.ReturnWithoutGosub);
                        pc = gosubStack.Pop();
                        break;
                    case pCode.CallStandardLib:
                        name = operand.String;
                        arguments.Clear();
                        // The argument count is on top of the arguments. Popping yields the
                        // arguments last-first, so Reverse restores source order: f(1,2) pops 2
                        // then 1 and passes [1, 2].
                        int nargs = (int)vmStack.Pop().Real;
                        for (int argc = nargs; argc > 0; argc--)
                            arguments.Add(vmStack.Pop());
                        arguments.Reverse();
                        // The function's result is pushed as the value of the call.
                        vmStack.Push(standardFunctions[name](this, arguments));
                        pc++;
                        break;
                    case pCode.Halt:
                        // Halt clears blitzed and returns with pc still on the Halt instruction.
                        blitzed = false;
                        return;
                    default:
                        // A plain Exception rather than a BasicException, raised for pCodes this
                        // switch does not handle.
                        throw new Exception("Unimplemented pCode");
                }
                // Helpers report failures through errorCode and errorData instead of throwing. The
                // code and data are copied and the error cleared before the throw, so the error
                // does not remain set afterwards.
                if (errorCode != ErrorCode.ErrorNone)
                {
                    ErrorCode code = errorCode;
                    string data = errorData;
                    ClearError();
                    switch (code)
                    {
                        case ErrorCode.Denied: throw new BasicException(BasicError.IllegalOperation);
                        case ErrorCode.FileNotFound: throw new BasicException(BasicError.FileNotFound, data);
                        case ErrorCode.IllegalQuantity: throw new BasicException(BasicError.IllegalQuantity);
                        default: throw new BasicException(BasicError.Unknown);
                    }
                }
                // A non-atomic run yields once the clock has moved 3333 past startClock, keeping
                // pc for the next call. A closed window ends the loop in either mode.
                if (((!atomic) && (Program.AtomicClock >= (startClock + 3333))) || (window.IsClosed))
                    break;
            }
            while (true);
        }


        /// <summary>
        /// Builds the table that Kernal instructions index. It is sized from the number of Command
        /// names, and each routine is stored at its enum value's position.
        /// </summary>
        void initCommands()
        {
            int commandCount = Enum.GetNames(typeof(Command)).Length;
            commands = new CommandRoutine[commandCount];

            commands[(int)Command.Assert] = cmdAssert;
            commands[(int)Command.Print] = cmdPrint;
            commands[(int)Command.PrintComma] = cmdPrintComma;
            commands[(int)Command.PrintSpc] = cmdPrintSpc;
            commands[(int)Command.PrintTab] = cmdPrintTab;
            commands[(int)Command.PrintEnter] = cmdPrintEnter;
        }

        void cmdAssert()
        {
            Value v;
            // Pops the condition; zero fails the assertion.
            v = vmStack.Pop();
            if (v.Real == 0)
                throw new BasicException(BasicError.AssertionFailed);
        }

        void cmdPrint()
        {
            // Prints the top of the stack through Value.ToString, without a line break.
            basicView.TextPrint(vmStack.Pop().ToString(), false);
        }

        void cmdPrintComma()
        {
            // Advances to the next print zone, a multiple of 10. With the cursor at 13 this prints
            // 7 spaces. At exactly 20 it prints a full 10, so a comma always moves the cursor.
            int spaces = 10 - (basicView.CursorX % 10);
            string spc = new string(' ', spaces);
            basicView.TextPrint(spc, false);
        }

        void cmdPrintSpc()
        {
            // The count is truncated; zero prints nothing, and a negative count raises
            // IllegalQuantity.
            int count = (int)vmStack.Pop().Real;
            if (count < 0)
                throw new BasicException(BasicError.IllegalQuantity);
            string spc = new string(' ', count);
            basicView.TextPrint(spc, false);
        }

        void cmdPrintTab()
        {
            // Column positioning is left to the view's TextPrintTab.
            basicView.TextPrintTab((int)vmStack.Pop().Real);
        }

        void cmdPrintEnter()
        {
            basicView.TextPrintLine();
        }

        /// <summary>
        /// Resets the compiler state before each compile: the instruction list, the line markers in
        /// breadCrumbs, label targets, both stacks and block tracking. declareAll is turned off, so
        /// reading an unknown variable creates it again.
        /// </summary>
        void initBlitz()
        {
            declareAll = false;
            instructions = new List<Instruction>();
            breadCrumbs = new List<Tuple<int, int>>();
            targets = new Dictionary<string, int>();
            vmStack = new Stack<Value>();
            gosubStack = new Stack<int>();
            blockCount = 0;
            blocks = new Stack<Block>();
            blockNumbers.Clear();
            initCommands();
        }

        /// <summary>
        /// Lists the compiled instructions with five-digit zero-padded indexes, such as 00012, the
        /// same numbers that jump operands use.
        /// </summary>
        void dump()
        {
            basicView.TextInk(TEXT_COLOR);
            int index = 0;
            foreach (Instruction instruction in instructions)
            {
                basicView.TextPrintLine(String.Format("{0:D5} {1}", index, instruction), false);
                index++;
            }
        }

        /// <summary>
        /// Compiles the single expression on the rest of the line, ends it with Halt, lists it,
        /// then runs it atomically so it finishes in one call, and prints the value left on the
        /// stack.
        /// </summary>
        void basicBang()
        {
            initBlitz();
            GetNextToken();
            gExpr();
            Match(Token.EOL);
            addInstruction(pCode.Halt);
            dump();
            pc = 0;
            // A program that ran before leaves done set, and vm would return without running.
            done = false;
            vm(true);
            // The result is the value the expression's instructions left on top of the stack.
            Value v = vmStack.Pop();
            basicView.TextPrintLine(String.Format("{0}", v), false);
        }

        /// <summary>
        /// Compiles the program without running it. The statement must end the line; then stage,
        /// blitz, setup, passOne and passTwo run in that order, and Halt closes the instruction
        /// list. pc is reset and this.blitzed is set from the argument, so execution is left to
        /// later vm calls.
        /// </summary>
        void basicBlitz(bool dump = true, bool blitzed = false)
        {
            initBlitz();
            GetNextToken();
            Match(Token.EOL);
            stage();
            blitz();
            setup();
            passOne();
            passTwo();
            addInstruction(pCode.Halt);
            // The dump parameter hides the method of the same name, so the method is reached
            // through this.dump().
            if (dump)
                this.dump();
            pc = 0;
            this.blitzed = blitzed;
        }

        /// <summary>
        /// Each breadCrumbs entry pairs a source line number with a position and is looked up by
        /// index.
        /// </summary>
        private int   GetLineNumber(int index) => breadCrumbs[index].Item1;
        private int GetLinePosition(int index) => breadCrumbs[index].Item2;

        /// <summary>
        /// Operators are parsed by precedence: the loop continues only while the next operator
        /// binds tighter than min. Both operands must have the same type. Strings accept only the
        /// relational operators and +, which becomes Concatenate. The returned type is that of the
        /// left operand, except that a comparison always yields a number.
        /// </summary>
        public ValueType gExpr(int min = 0)
        {
            // The left operand is compiled first, so its instructions come before the right
            // operand's; this matches vm popping the right operand first.
            ValueType type = gPrimary();
            // Only tokens from Or through Power count as binary operators, which relies on their
            // order in Token. Passing the operator's own precedence as the new min makes equal
            // precedences associate to the left. For 8-2-1, the inner call stops at the second -,
            // Subtract is emitted for 8-2, and the loop then takes -1, giving 5.
            while (Token.Or <= currToken && currToken <= Token.Power && precedences[currToken] > min)
            {
                Token op = currToken;
                int prec = precedences[currToken];
                int nextMin = prec;
                GetNextToken();
                ValueType rightType = gExpr(nextMin);
                if (type != rightType)
                    throw new BasicException(BasicError.TypeMismatch);
                pCode opCode = pCode.None;
                bool relational = false;
                switch (op)
                {
                    case Token.Or: opCode = pCode.Or; break;
                    case Token.Xor: opCode = pCode.Xor; break;
                    case Token.And: opCode = pCode.And; break;
                    case Token.Equal: opCode = (rightType == ValueType.Real) ? pCode.Equal : pCode.StringEqual; relational = true; break;
                    case Token.NotEqual: opCode = (rightType == ValueType.Real) ? pCode.NotEqual : pCode.StringNotEqual; relational = true; break;
                    case Token.Less: opCode = (rightType == ValueType.Real) ? pCode.Less : pCode.StringLess; relational = true; break;
                    case Token.Greater: opCode = (rightType == ValueType.Real) ? pCode.Greater : pCode.StringGreater; relational = true; break;
                    case Token.LessEqual: opCode = (rightType == ValueType.Real) ? pCode.LessEqual : pCode.StringLessEqual; relational = true; break;
                    case Token.GreaterEqual: opCode = (rightType == ValueType.Real) ? pCode.GreaterEqual : pCode.StringGreaterEqual; relational = true; break;
                    case Token.ShiftLeft: opCode = pCode.ShiftLeft; break;
                    case Token.ShiftRight: opCode = pCode.ShiftRight; break;
                    // Add is marked relational only so that strings pass the check below; it is
                    // excluded again when the result type is set.
                    case Token.Add: opCode = (rightType == ValueType.Real) ? pCode.Add : pCode.Concatenate; relational = true; break;
                    case Token.Subtract: opCode = pCode.Subtract; break;
                    case Token.Modulus: opCode = pCode.Modulus; break;
                    case Token.IntegerDivide: opCode = pCode.IntegerDivide; break;
                    case Token.Multiply: opCode = pCode.Multiply; break;
                    case Token.Divide: opCode = pCode.Divide; break;
                    case Token.Power: opCode = pCode.Power; break;
                    default: throw new BasicException(BasicError.InvalidOperator);
                }
                // Any other operator on strings, such as - or And, is rejected before an
                // instruction is emitted.
                if (!relational && rightType == ValueType.String)
                    throw new BasicException(BasicError.InvalidOperator);
                addInstruction(opCode);
                // Comparisons yield Real even for strings, so A$ = B$ And X > 1 type-checks.
                if (relational && op != Token.Add)
                    type = ValueType.Real;

            }
            return type;
        }

        /// <summary>
        /// Compiles an expression and requires a numeric result.
        /// </summary>
        public void gExprReal()
        {
            if (gExpr() != ValueType.Real)
                throw new BasicException(BasicError.TypeMismatch);

        }

        /// <summary>
        /// Compiles an expression and requires a string result.
        /// </summary>
        public void gExprString()
        {
            if (gExpr() != ValueType.String)
                throw new BasicException(BasicError.TypeMismatch);
        }
    }
}
