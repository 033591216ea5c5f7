/*
 * Compiles source expressions into stack-machine pCode by recursive descent, with one method per
 * precedence level from logical OR down to literals. Each level pushes its operand's value and
 * returns its class, and calculateBinaryOperator pops two values into registers, emits the
 * operator and pushes the result. Errors during the descent are recorded in returnError and
 * returnErrorMessage instead of thrown, so the hint loop can rewind the parser cursor and retry;
 * the public entry points throw CompilerException for what remains. Code builds up in the
 * compiler's shared buckets: SubExpr for the expression, Cast, Target and Cleanup for conversions,
 * addressing and post-call pops, and Expr for finished results, which are saved and restored
 * around nested parses.
 */
using System;
using System.Collections.Generic;

namespace LiquidCompiler.Echoes
{
    /// <summary>
    /// The expression parser.
    /// </summary>
    public class Expr
    {
        /// <summary>
        /// The compiler supplies every shared component below and is also read later for ClassTag,
        /// ProcessClassTag, BaseClassTag and IsFunction, and for Optimize, which turns SubExpr into
        /// the finished Expr code.
        /// </summary>
        private Compiler compiler;
        /// <summary>
        /// These references are taken once from the compiler in the constructor and never
        /// reassigned, so this parser writes into the same tables, buckets, lexer and parser state
        /// as the rest of the compiler, and anything emitted or consumed here is seen by the caller
        /// directly.
        /// </summary>
        private AliasTable aliasTable;
        private SymbolTable symbolTable;
        private CodeBuckets codeBuckets;
        private JumpTable jumpTable;
        private Lexer lexer;
        private Parser parser;

        /// <summary>
        /// Subclass of the most recent value parsed, such as the element class of a collection
        /// field or of a constructed collection. ParseExprTo and parseSubExpr reset it, and field
        /// loads, constructors and calls overwrite it, so it reports the subclass of whichever
        /// operand set it last rather than a combination of operands.
        /// </summary>
        private LiquidClass exprLiquidSubclass;

        /// <summary>
        /// Soft error flag shared by the whole descent. Every level checks it after calling down
        /// and returns LiquidClass.None at once, so the first error unwinds to the hint loop, which
        /// rewinds and tries the next hint. Entry points clear it before each attempt so a stale
        /// flag cannot fail a fresh parse.
        /// </summary>
        private bool returnError;
        /// <summary>
        /// Text of the first error recorded since the last reset; it becomes the CompilerException
        /// message when no hint can recover, and targetFunction tests it directly to detect a
        /// failed invokeFunction.
        /// </summary>
        private string returnErrorMessage;
        
        /// <summary>
        /// Construct an expression parser.
        /// </summary>
        public Expr(Compiler compiler)
		{
            // The constructor only copies references, so the compiler must already have built its
            // tables, buckets, lexer and parser when an Expr is constructed; later replacement of
            // those components on the compiler would not reach this instance.
            this.compiler = compiler;
            this.aliasTable = compiler.AliasTable;
            this.symbolTable = compiler.SymbolTable;
            this.codeBuckets = compiler.CodeBuckets;
            this.jumpTable = compiler.JumpTable;
            this.lexer = compiler.Lexer;
            this.parser = compiler.Parser;
		}

        /// <summary>
        /// Parse an expression.
        /// </summary>
        public LiquidType ParseExpr()
        {
            // SubExpr may hold the code of an enclosing expression, so a copy is kept and put back
            // at the end. The new expression is built in SubExpr, optimized into Expr, and SubExpr
            // then gets its earlier contents back, so callers find the result in codeBuckets.Expr
            // rather than appended to their own code.
            CodeBucket source = codeBuckets.SubExpr.Copy();

            // The flag and message are cleared so an error left over from an earlier parse cannot
            // make this one fail.
            returnError = false;
            returnErrorMessage = "";

            // parseSubExpr tries each built-in class as a hint in turn; when it returns, the value
            // has already been popped into register 0, and the returned class and subclass
            // describe that value.
            LiquidType liquidType = parseSubExpr();

            if (returnError == true)
            {
                throw new CompilerException(returnErrorMessage);
            }

            // Optimize reads the finished SubExpr and its result replaces the contents of Expr;
            // only after that is SubExpr restored, because until then it is the only place the new
            // expression's code lives.
            CodeBucket destination = compiler.Optimize(codeBuckets.SubExpr);
            codeBuckets.Expr.Set(destination);
            codeBuckets.SubExpr.Set(source);

            return liquidType;
        }

        /// <summary>
        /// Parse an expression to a specific class.
        /// </summary>
        public LiquidType ParseExprTo(LiquidClass hint, bool isExplicitCast = false)
        {
            // Parses an expression converted to the class hint. A Bool hint without isExplicitCast
            // uses the full hint trial and demands a Bool result, while every other case tries one
            // pass with the hint, falls back to the trial without it, and then applies a lossless
            // or explicit conversion. The result is left in Expr, and SubExpr is restored as in
            // ParseExpr.
            LiquidClass results = LiquidClass.None;            

            // Cleared so the subclass reported at the end comes only from operands of this
            // expression, not from an earlier parse.
            exprLiquidSubclass = LiquidClass.None;

            CodeBucket source = codeBuckets.SubExpr.Copy();

            // A condition takes this path: no cast step runs here, so an expression whose class is
            // Int fails with "Bool expected" instead of being converted. With isExplicitCast true
            // a Bool hint goes to the general branch, where explicitCast can turn numbers, text
            // and objects into Bool.
            if (hint == LiquidClass.Bool && isExplicitCast == false)
            {
                codeBuckets.SubExpr.Clear();

                returnError = false;
                returnErrorMessage = "";

                LiquidType liquidType = parseSubExpr();

                if (returnError == true)
                {
                    throw new CompilerException(returnErrorMessage);
                }

                results = liquidType.Class;

                if (results != LiquidClass.Bool)
                {
                    throw new CompilerException("Bool expected");
                }
            }
            else
            {
                // The cursor is saved so that a failed hinted pass can be undone; without the
                // rewind the fallback would start in the middle of the expression with tokens
                // already consumed.
                int savePoint = parser.Cursor;

                codeBuckets.SubExpr.Clear();

                returnError = false;
                returnErrorMessage = "";

                // A single pass with the caller's hint, so constants and field loads are produced
                // directly in that class where they can be; on success the value is still on the
                // stack and is popped into register 0 below.
                results = parseSubExprMain(hint);

                if (returnError == true)
                {
                    // The hinted pass failed, so its tokens are put back and its flag cleared;
                    // SubExpr is not cleared here because parseSubExpr clears it before each
                    // attempt.
                    parser.Goto(savePoint);   // rewind
                    returnError = false;
                    returnErrorMessage = "";

                    // The fallback runs the hint trial with hint removed from the list, since that
                    // class has just failed. With hint Long, for example, the loop tries Bool,
                    // Byte, Short, Int, Float and so on, and an Int result is then widened by the
                    // cast step to Long.
                    LiquidType liquidType = parseSubExpr(hint);

                    if (returnError == true)
                    {
                        throw new CompilerException(returnErrorMessage);
                    }

                    results = liquidType.Class;
                }

                else
                {
                    // The cast instructions act on register 0, so the pushed value is popped there
                    // first, as parseSubExpr already does on the fallback path.
                    codeBuckets.SubExpr.PopRegister0(results);
                }

                // Results of None or Null skip conversion entirely; a null literal therefore
                // reaches the caller as Null whatever the hint is, and no Cast code is appended.
                if (results != LiquidClass.None && results != LiquidClass.Null)
                {
                    // cast to hint
                    if (isExplicitCast == true)
                    {
                        // Explicit casts allow narrowing and text conversions, for example Double
                        // to Int by MoveA0D0 or Int to String by WStrA0, and can fall back to a
                        // class's own Cast method.
                        results = explicitCast(results, hint);
                    }
                    else
                    {
                        // Implicit conversions allow only widening: with an Int result and hint
                        // Long, losslessCast returns Long and leaves MoveC0A0 in Cast; Long to Int
                        // would set the "Can't cast" error and throw below.
                        results = losslessCast(results, hint);
                    }

                    if (returnError == true)
                    {
                        throw new CompilerException(returnErrorMessage);
                    }

                    // The cast helpers only fill the Cast bucket, clearing it first, so appending
                    // it here applies the conversion to the value in register 0; an identity
                    // conversion leaves Cast empty and appends nothing.
                    codeBuckets.SubExpr.Append(codeBuckets.Cast);
                }
            }

            CodeBucket destination = compiler.Optimize(codeBuckets.SubExpr);
            codeBuckets.Expr.Set(destination);
            codeBuckets.SubExpr.Set(source);

            // The class is the converted result, while the subclass is whatever exprLiquidSubclass
            // holds after the parse, as set by the last field, call or constructor seen.
            return new LiquidType(results, exprLiquidSubclass);
        }

        /// <summary>
        /// Parse a subexpression.
        /// </summary>
        private LiquidType parseSubExpr(LiquidClass removeLiquidClass = LiquidClass.None)
        {
            // Tries the expression with each hint in order until one parses without error,
            // clearing SubExpr and rewinding the cursor between attempts so failed code and
            // consumed tokens are discarded. The hint matters because constants and field loads
            // receive it and losslessCast rejects call results that cannot widen to it.
            // LiquidClass.None comes last and applies no hint; its failure is thrown as the final
            // error.
            LiquidClass results = LiquidClass.None;            

            exprLiquidSubclass = LiquidClass.None;

            // Every failed attempt returns the cursor here, so each hint parses the same tokens
            // from the start of the expression.
            int savePoint = parser.Cursor;

            // The first class in this list that parses without error decides the result, so if
            // both Byte and Int would succeed, Byte wins; None, which applies no hint, is the
            // final catch-all.
            List<LiquidClass> hints = new List<LiquidClass>
            {
                LiquidClass.Bool,
                LiquidClass.Byte,
                LiquidClass.Short,
                LiquidClass.Int,
                LiquidClass.Long,
                LiquidClass.Float,
                LiquidClass.Double,
                LiquidClass.String,
                LiquidClass.Path,
                LiquidClass.Color,
                LiquidClass.None
            };

            if (removeLiquidClass != LiquidClass.None)
            {
                // List.Remove drops only the first matching entry and does nothing when the class
                // is absent. None itself is never removed, because a None argument skips this
                // step, so every loop ends with the None attempt.
                hints.Remove(removeLiquidClass);
            }

            foreach (LiquidClass hint in hints)
            {
                // Code from a failed attempt would otherwise remain in front of the next attempt's
                // code, so SubExpr starts empty for every hint.
                codeBuckets.SubExpr.Clear();

                returnError = false;
                returnErrorMessage = "";

                results = parseSubExprMain(hint);

                if (returnError == true)
                {
                    // None is the last hint and carries no restriction, so its error is the one
                    // reported; earlier errors are discarded by the rewind.
                    if (hint == LiquidClass.None)
                    {
                        throw new CompilerException(returnErrorMessage);
                    }

                    parser.Goto(savePoint);   // rewind
                }
                else
                {
                    // On success the value the descent pushed is popped into register 0, where
                    // ParseExpr, ParseExprTo and the cast step expect to find it; the loop stops
                    // at the first success.
                    codeBuckets.SubExpr.PopRegister0(results);
                    break;
                }
            }

            return new LiquidType(results, exprLiquidSubclass);
        }

        /// <summary>
        /// Entry to the precedence chain: logical OR is the loosest level, so this parses a
        /// complete expression, including a parenthesized one restarted from
        /// parseSubExprParentheses.
        /// </summary>
        private LiquidClass parseSubExprMain(LiquidClass hint = LiquidClass.None)
        {
            LiquidClass results = parseSubExprLogicalOr(hint);

            if (returnError == true)
            {
                return LiquidClass.None;
            }

            return results;
        }

        /// <summary>
        /// Parse expression for logical OR operator.
        /// </summary>
		private LiquidClass parseSubExprLogicalOr(LiquidClass hint = LiquidClass.None)
        {
            // Left-associative loop: a || b || c is compiled as (a || b) || c, each pass consuming
            // one operator and one right operand at the && level and folding it into the
            // accumulated left result.
            LiquidClass leftResults = parseSubExprLogicalAnd(hint);

            if (returnError == true)
            {
                return LiquidClass.None;
            }

            while (true)
            {
                Operator op = peekOperator();

                if (op != Operator.LogicalOr)
                {
                    break;
                }

                // After the operator is consumed, ShortCircuitOr is inserted one position before
                // the end of SubExpr, that is just ahead of the last instruction emitted for the
                // left operand and before any code of the right operand exists.
                parser.Next();

                // insert heelpoint for ||
                codeBuckets.SubExpr.Insert(pCode.ShortCircuitOr, codeBuckets.SubExpr.Count - 1);

                // The right operand is parsed at the && level, so && binds tighter than ||: a || b
                // && c is a || (b && c).
                LiquidClass rightResults = parseSubExprLogicalAnd(hint);

                if (returnError == true)
                {
                    return LiquidClass.None;
                }

                // calculateBinaryOperator pops both operands and pushes one result, so a single
                // value stands for the whole chain so far before the next operator is read; Bool
                // || Bool yields Bool through LOr.
                leftResults = calculateBinaryOperator(leftResults, rightResults, op);
            }

            return leftResults;
        }

        /// <summary>
        /// Parse expression for logical AND operator.
        /// </summary>
		private LiquidClass parseSubExprLogicalAnd(LiquidClass hint)
        {
            // Same left-associative loop as logical OR, one level tighter; each operand is parsed
            // at the equality level, so a == b && c is (a == b) && c.
            LiquidClass leftResults = parseSubExprEquality(hint);

            if (returnError == true)
            {
                return LiquidClass.None;
            }

            while (true)
            {
                Operator op = peekOperator();

                if (op != Operator.LogicalAnd)
                {
                    break;
                }

                // As with ||, ShortCircuitAnd is inserted one position before the end of SubExpr,
                // ahead of the left operand's final instruction and before the right operand's
                // code.
                parser.Next();

                // insert heelpoint for &&
                codeBuckets.SubExpr.Insert(pCode.ShortCircuitAnd, codeBuckets.SubExpr.Count - 1);

                LiquidClass rightResults = parseSubExprEquality(hint);

                if (returnError == true)
                {
                    return LiquidClass.None;
                }

                leftResults = calculateBinaryOperator(leftResults, rightResults, op);
            }

            return leftResults;
        }

        /// <summary>
        /// Parse expression for equality operators.
        /// </summary>
		private LiquidClass parseSubExprEquality(LiquidClass hint)
        {
            // Handles ==, !=, is and isnot. When is or isnot is followed by a class name it
            // becomes a type test; otherwise, as in x is null, the right side is parsed as an
            // ordinary operand and translated by calculateBinaryOperator, where is and isnot apply
            // only to objects.
            LiquidClass leftOperand = parseSubExprComparison(hint);
            if (returnError == true)
            {
                return LiquidClass.None;
            }

            while (true)
            {
                Operator op = peekOperator();

                if (op != Operator.Equal && op != Operator.NotEqual &&
                    op != Operator.Is && op != Operator.IsNot)
                {
                    break;
                }

                parser.Next();

                // Only is and isnot may take a class name; the next token is peeked so an ordinary
                // right operand is not consumed here.
                if (op == Operator.Is || op == Operator.IsNot)
                {
                    Token token = parser.PeekAhead();
                    if (token.Type == TokenType.Class)
                    {
                        LiquidClass results = leftOperand;

                        parser.Next();

                        // For a class token, Data holds the LiquidClass value; its tag is
                        // registered as a class alias whose index is the operand of CheckIs or
                        // CheckIsNot.
                        LiquidClass testedClass = (LiquidClass)token.Data;
                        string tag = symbolTable.GetClassTag(testedClass);

                        int nameAliasIndex = aliasTable.NewClassAlias(tag);

                        LiquidClass testResults = LiquidClass.Bool;

                        if (op == Operator.Is)
                        {
                            // The operand is popped for the type check, and the Bool result is
                            // pushed so the stack stays balanced for the caller.
                            codeBuckets.SubExpr.PopRegister0(results);
                            codeBuckets.SubExpr.Emit(pCode.CheckIs, nameAliasIndex);
                            codeBuckets.SubExpr.PushRegister0(testResults);
                        }
                        else
                        {
                            codeBuckets.SubExpr.PopRegister0(results);
                            codeBuckets.SubExpr.Emit(pCode.CheckIsNot, nameAliasIndex);
                            codeBuckets.SubExpr.PushRegister0(testResults);
                        }

                        // A type test returns straight away, so any further equality operator
                        // after the class name is not consumed by this loop and is left for the
                        // callers above.
                        return testResults;
                    }
                }

                // The right operand comes from the comparison level, so a < b == c < d compares
                // two Bool results.
                LiquidClass rightOperand = parseSubExprComparison(hint);
                if (returnError == true)
                {
                    return LiquidClass.None;
                }

                leftOperand = calculateBinaryOperator(leftOperand, rightOperand, op);
            }

            return leftOperand;
        }

        /// <summary>
        /// Parse expression for comparison operators.
        /// </summary>
		private LiquidClass parseSubExprComparison(LiquidClass hint)
        {
            // Left-associative over <, <=, > and >=. A chain such as a < b < c first yields Bool,
            // and Bool < Int then has no translation, so it fails with an "Invalid operator"
            // error.
            LiquidClass leftOperand = parseSubExprBinaryOr(hint);
            if (returnError == true)
            {
                return LiquidClass.None;
            }

            while (true)
            {
                Operator op = peekOperator();

                if (op != Operator.Less && op != Operator.LessEqual &&
                    op != Operator.Greater && op != Operator.GreaterEqual)
                {
                    break;
                }

                parser.Next();

                LiquidClass rightOperand = parseSubExprBinaryOr(hint);
                if (returnError == true)
                {
                    return LiquidClass.None;
                }

                leftOperand = calculateBinaryOperator(leftOperand, rightOperand, op);
            }

            return leftOperand;
        }

        /// <summary>
        /// Parse expression for binary OR operator.
        /// </summary>
		private LiquidClass parseSubExprBinaryOr(LiquidClass hint)
        {
            // The bitwise levels sit between comparison and shift, so comparisons bind looser than
            // |, ^ and &: a & 1 == 0 is compiled as (a & 1) == 0. Within them | is loosest, then
            // ^, then &.
            LiquidClass leftOperand = parseSubExprBinaryXor(hint);
            if (returnError == true)
            {
                return LiquidClass.None;
            }

            while (true)
            {
                Operator op = peekOperator();

                if (op != Operator.BinaryOr) { break; }

                parser.Next();

                LiquidClass rightOperand = parseSubExprBinaryXor(hint);
                if (returnError == true)
                {
                    return LiquidClass.None;
                }

                leftOperand = calculateBinaryOperator(leftOperand, rightOperand, op);
            }

            return leftOperand;
        }

        /// <summary>
        /// Parse expression for binary XOR operator.
        /// </summary>
		private LiquidClass parseSubExprBinaryXor(LiquidClass hint)
        {
            // Bitwise XOR level: operands come from the & level, so a ^ b & c is a ^ (b & c).
            LiquidClass leftOperand = parseSubExprBinaryAnd(hint);
            if (returnError == true)
            {
                return LiquidClass.None;
            }

            while (true)
            {
                Operator op = peekOperator();

                if (op != Operator.BinaryXor) { break; }

                parser.Next();

                LiquidClass rightOperand = parseSubExprBinaryAnd(hint);
                if (returnError == true)
                {
                    return LiquidClass.None;
                }

                leftOperand = calculateBinaryOperator(leftOperand, rightOperand, op);
            }

            return leftOperand;
        }

        /// <summary>
        /// Parse expression for binary AND operator.
        /// </summary>
		private LiquidClass parseSubExprBinaryAnd(LiquidClass hint)
        {
            // Bitwise AND level: operands come from the shift level, so a & b << 1 is a & (b <<
            // 1).
            LiquidClass leftOperand = parseSubExprShift(hint);

            if (returnError == true)
            {
                return LiquidClass.None;
            }

            while (true)
            {
                Operator op = peekOperator();    

                if (op != Operator.BinaryAnd) { break; }

                parser.Next();

                LiquidClass rightOperand = parseSubExprShift(hint);

                if (returnError == true)
                {
                    return LiquidClass.None;
                }

                leftOperand = calculateBinaryOperator(leftOperand, rightOperand, op);
            }

            return leftOperand;
        }

        /// <summary>
        /// Parse expression for shift operators.
        /// </summary>
		private LiquidClass parseSubExprShift(LiquidClass hint)
        {
            // Shift level over << and >>; operands come from the additive level, so 1 << n + 1 is
            // 1 << (n + 1).
            LiquidClass leftOperand = parseSubExprAdditive(hint);
            if (returnError == true)
            {
                return LiquidClass.None;
            }

            while (true)
            {
                Operator op = peekOperator();

                if (op != Operator.ShiftLeft && op != Operator.ShiftRight) { break; }

                parser.Next();

                LiquidClass rightOperand = parseSubExprAdditive(hint);

                if (returnError == true)
                {
                    return LiquidClass.None;
                }

                leftOperand = calculateBinaryOperator(leftOperand, rightOperand, op);
            }

            return leftOperand;
        }

        /// <summary>
        /// Parse expression for additive operators.
        /// </summary>
		private LiquidClass parseSubExprAdditive(LiquidClass hint)
        {
            // Additive level over + and -, left-associative: 10 - 3 - 2 is (10 - 3) - 2 = 5. For
            // two strings, + becomes WJoin.
            LiquidClass leftOperand = parseSubExprMultiplicative(hint);
            if (returnError == true)
            {
                return LiquidClass.None;
            }

            while (true)
            {
                Operator op = peekOperator();
                
                if (op != Operator.Add && op != Operator.Subtract) { break; }

                parser.Next();

                LiquidClass rightOperand = parseSubExprMultiplicative(hint);

                if (returnError == true)
                {
                    return LiquidClass.None;
                }

                leftOperand = calculateBinaryOperator(leftOperand, rightOperand, op);
            }

            return leftOperand;
        }

        /// <summary>
        /// Parse expression for multiplicative operators.
        /// </summary>
		private LiquidClass parseSubExprMultiplicative(LiquidClass hint)
        {
            // Multiplicative level over *, / and %, left-associative: 12 / 3 * 2 is (12 / 3) * 2 =
            // 8.
            LiquidClass leftOperand = parseSubExprExponentiation(hint);
            if (returnError == true)
            {
                return LiquidClass.None;
            }

            while (true)
            {
                Operator op = peekOperator();

                if (op != Operator.Multiply && op != Operator.Divide && op != Operator.Modulus) { break; }

                parser.Next();

                LiquidClass rightOperand = parseSubExprExponentiation(hint);

                if (returnError == true)
                {
                    return LiquidClass.None;
                }

                leftOperand = calculateBinaryOperator(leftOperand, rightOperand, op);
            }

            return leftOperand;
        }       
        
        /// <summary>
        /// Parse expression for exponentiation operators.
        /// </summary>
        private LiquidClass parseSubExprExponentiation(LiquidClass hint)
        {
            // Power is parsed left-associatively like the other levels, so 2 ** 3 ** 2 is compiled
            // as (2 ** 3) ** 2 = 64 rather than 512.
            LiquidClass leftOperand = parseSubExprCast(hint);

            if (returnError == true)
            {
                return LiquidClass.None;
            }

            while (true)
            {
                Operator op = peekOperator();

                if (op != Operator.Power) { break; }

                parser.Next();

                LiquidClass rightOperand = parseSubExprCast(hint);

                if (returnError == true)
                {
                    return LiquidClass.None;
                }

                leftOperand = calculateBinaryOperator(leftOperand, rightOperand, op);
            }

            return leftOperand;
        }

        /// <summary>
        /// Parse expression for cast operator.
        /// </summary>
		private LiquidClass parseSubExprCast(LiquidClass hint = LiquidClass.None)
        {
            // Postfix cast after a unary operand: as converts the value with explicitCast, and to
            // converts an object into another class through ConvertAs and Copy. Only one cast is
            // applied; a second as or to after the first is not consumed here.
            LiquidClass results = parseSubExprUnary(hint);

            if (returnError == true)
            {
                return LiquidClass.None;
            }

            Token token = parser.PeekAhead();

            if (token.Type == TokenType.Keyword)
            {
                if (token.Data == (int)Keyword.As || token.Data == (int)Keyword.To)
                {
                    int keyword = token.Data;

                    parser.Next();

                    // The class must follow directly, and RequireToken consumes it; its class
                    // alias index is passed to ConvertAs in the to case.
                    token = parser.RequireToken(TokenType.Class);

                    LiquidClass castClass = (LiquidClass)token.Data;
                    string tag = symbolTable.GetClassTag(castClass);
                    int cloneNameAlias = aliasTable.NewClassAlias(tag);

                    switch (keyword)
                    {
                        case (int)Keyword.As:
                            {
                                // The operand is popped into register 0, converted by the Cast
                                // bucket that explicitCast filled, and pushed again under its new
                                // class, keeping one stack entry per operand.
                                codeBuckets.SubExpr.PopRegister0(results);
                                LiquidClass castResults = explicitCast(results, castClass);

                                if (returnError == true)
                                {
                                    return LiquidClass.None;
                                }
                                codeBuckets.SubExpr.Append(codeBuckets.Cast);
                                codeBuckets.SubExpr.PushRegister0(castResults);

                                return castResults;
                            }
                        case (int)Keyword.To:
                            {
                                // to is refused for built-in target classes, which go through as
                                // instead.
                                if (symbolTable.IsBuiltInType(castClass) == true)
                                {
                                    returnError = true;
                                    returnErrorMessage = "Valid class expected";
                                    return  LiquidClass.None;
                                }

                                codeBuckets.SubExpr.PopRegister0(results);
                                // ConvertAs runs with the object moved into register 1; after
                                // Copy, register 1 is freed, and the value pushed is classed as
                                // castClass whatever the source class was.
                                codeBuckets.SubExpr.MoveRegister10(results);
                                codeBuckets.SubExpr.Emit(pCode.ConvertAs, cloneNameAlias);

                                codeBuckets.SubExpr.Emit(pCode.Copy);

                                codeBuckets.SubExpr.FreeRegister1(results);
                                codeBuckets.SubExpr.PushRegister0(castClass);

                                return castClass;
                            }
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Parse expression for unary operators.
        /// </summary>
        private LiquidClass parseSubExprUnary(LiquidClass hint)
        {
            // Prefix -, ! and ~ are consumed here; prefix ++ and -- throw NotImplementedException,
            // and any other token goes to the parentheses level without consuming anything. Unary
            // operators do not nest: after one is consumed the operand is parsed at the
            // parentheses level, so ! !a fails with "Valid operand expected", and -a ** 2 is (-a)
            // ** 2.
            LiquidClass leftOperand = LiquidClass.None;

            Operator op = peekOperator();

            switch (op)
            {
                case Operator.Subtract:
                    break;
                case Operator.LogicalNot:
                    break;
                case Operator.BinaryNot:
                    break;
                case Operator.Increment:
                    throw new NotImplementedException();
                case Operator.Decrement:
                    throw new NotImplementedException();
                default:
                    return parseSubExprParentheses(hint);
            }

            parser.Next();

            leftOperand = parseSubExprParentheses(hint);

            if (returnError == true)
            {
                return LiquidClass.None;
            }

            // calculateUnaryOperator pops the operand into register 0, emits the operator through
            // translateUnaryOperator and pushes the value back.
            calculateUnaryOperator(leftOperand, op);
            
            return leftOperand;
        }

        /// <summary>
        /// Parse expression for parentheses and cast operators.
        /// </summary>
        private LiquidClass parseSubExprParentheses(LiquidClass hint)
        {
            // Handles a parenthesized subexpression, the cast form Class: expr, and otherwise a
            // primary. A parenthesized expression restarts at the loosest level with the same
            // hint, and the closing parenthesis is then required.
            LiquidClass results = LiquidClass.None;            

            if (peekDelimiter() == Delimiter.OpenParen)
            {
                parser.Next();

                results = parseSubExprMain(hint);

                if (returnError == true)
                {
                    return LiquidClass.None;
                }

                parser.RequireToken(TokenType.Delimiter, (int)Delimiter.CloseParen);
            }
            else
            {
                Token token = parser.PeekAhead();

                // A class name followed by a colon is the explicit cast form. Any other class name
                // is put back with Previous, so parseSubExprPrimary can read it again as a
                // qualified function call or operand.
                if (token.Type == TokenType.Class)
                {
                    parser.Next();

                    LiquidClass castClass = (LiquidClass)token.Data;
                    Token nextToken = parser.PeekAhead();

                    if (nextToken.Type == TokenType.Delimiter && nextToken.Data == (int)Delimiter.Colon)
                    {
                        parser.Next();

                        // ParseExprTo leaves its optimized code in Expr, overwriting it, so the
                        // caller's Expr is saved here and restored after the cast code has been
                        // appended to SubExpr and pushed like any other operand.
                        CodeBucket source = codeBuckets.Expr.Copy();

                        // The cast operand is a whole expression: Int: a + b converts the sum, not
                        // just a. isExplicitCast true selects explicitCast, so narrowing such as
                        // Double to Int is allowed.
                        LiquidType liquidType = ParseExprTo(castClass, true);

                        if (returnError == true)
                        {
                            return LiquidClass.None;
                        }
                        
                        results = liquidType.Class;

                        codeBuckets.SubExpr.Append(codeBuckets.Expr);
                        codeBuckets.SubExpr.PushRegister0(results);

                        codeBuckets.Expr.Set(source);

                        return results;
                    }

                    parser.Previous();
                }

                results = parseSubExprPrimary(hint);
            }

            return results;
        }

        /// <summary>
        /// Parse a subexpression for a prefix keyword, identifier, field or method, 
        /// constructor, or singleton.
        /// </summary>
        private LiquidClass parseSubExprPrimary(LiquidClass hint)
        {            
            // Field tokens are resolved through Target, then an optional postfix ++ or --;
            // identifiers and class names also go through Target, which may compile a call and
            // retype them as Method or Function. The keywords new and base are handled below, and
            // everything else goes to parseSubExprOperand, which reads literals and the remaining
            // keywords.
            LiquidClass results = LiquidClass.None;
            
            Token token = parser.PeekAhead();

            bool isIncrement = false;
            bool isDecrement = false;

            if (token.Type == TokenType.Field)
            {
                parser.Next();
                token = Target(token);

                // Only fields accept postfix ++ and --; the operator token is consumed here and
                // its update code is emitted after the value has been pushed.
                isIncrement = peekOperator() == Operator.Increment;
                isDecrement = peekOperator() == Operator.Decrement;
                if (isIncrement || isDecrement)
                {
                    parser.Next();
                }
            }
            else if (token.Type == TokenType.Identifier || token.Type == TokenType.Class)
            {
                parser.Next();
                token = Target(token);
            }

            switch (token.Type)
            {
                case TokenType.Field:
                    {
                        Field field = token.Field;

                        // Target left the field's addressing code in the Target bucket; it is
                        // appended first so the load reads through that address.
                        codeBuckets.SubExpr.Append(codeBuckets.Target);

                        // LoadRegister0 receives the hint and returns the class actually loaded,
                        // which becomes the operand class; the field's subclass is published for
                        // the caller.
                        results = codeBuckets.SubExpr.LoadRegister0(field.LiquidType.Class, hint);
                        exprLiquidSubclass = field.LiquidType.Subclass;
                        codeBuckets.SubExpr.PushRegister0(results);

                        // A postfix ++ or -- on a field loads, changes and stores the field after
                        // the value is pushed for the expression. The expression therefore sees
                        // the original value.
                        if (isIncrement == true)
                        {
                            codeBuckets.SubExpr.LoadRegister0(field.LiquidType.Class);
                            codeBuckets.SubExpr.IncRegister0(field.LiquidType.Class);
                            codeBuckets.SubExpr.StoreRegister0(field.LiquidType.Class);
                        }
                        if (isDecrement == true)
                        {
                            codeBuckets.SubExpr.LoadRegister0(field.LiquidType.Class);
                            codeBuckets.SubExpr.DecRegister0(field.LiquidType.Class);
                            codeBuckets.SubExpr.StoreRegister0(field.LiquidType.Class);
                        }

                        return results;
                    }

                case TokenType.Method:
                    {
                        Method method = token.Method;
                        // Target has already emitted the call, and invokeMethod left any return
                        // value popped in register 0; losslessCast widens it toward the hint, or
                        // fails so the hint loop moves on.
                        results = losslessCast(method.ReturnLiquidType.Class, hint);
                        if (returnError == true)
                        {
                            return LiquidClass.None;
                        }

                        codeBuckets.SubExpr.Append(codeBuckets.Cast);
                        codeBuckets.SubExpr.PushRegister0(results);

                        return results;
                    }

                case TokenType.Function:
                    {
                        Function function = token.Function;
                        // As for methods: targetFunction has emitted the call and invokeFunction
                        // popped the result into register 0, so only the widening toward the hint
                        // and the push remain.
                        results = losslessCast(function.ReturnLiquidType.Class, hint);
                        if (returnError == true)
                        {
                            return LiquidClass.None;
                        }

                        codeBuckets.SubExpr.Append(codeBuckets.Cast);
                        codeBuckets.SubExpr.PushRegister0(results);

                        return results;
                    }

                case TokenType.Keyword:
                    {
                        // new was only peeked, so the first Next consumes the keyword and the
                        // second reads the class token. The subclass recorded on that token is
                        // published through exprLiquidSubclass only after the constructor
                        // succeeds.
                        if (token.Data == (int)Keyword.New)
                        {
                            parser.Next();

                            token = parser.Next();
                            if (token.Type != TokenType.Class)
                            {
                                returnError = true;
                                returnErrorMessage = "Class expected";
                                return LiquidClass.None;
                            }

                            LiquidClass liquidSubclass = (LiquidClass)token.Subclass;
                            results = parseConstructor(token);
                            if (returnError == true)
                            {
                                return LiquidClass.None;
                            }

                            exprLiquidSubclass = liquidSubclass;

                            // parseConstructor itself emits no push, so PushA0 gives the new
                            // object its stack slot like any other operand.
                            codeBuckets.SubExpr.Emit(pCode.PushA0);

                            return results;
                        }

                        // base.Name(...) requires a base class. The method is looked up by name on
                        // the base class tag, and TargetInheritedMethod then matches the overload
                        // by argument signature and emits a call that names the base class.
                        if (token.Data == (int)Keyword.Base)
                        {
                            parser.Next();

                            if (compiler.BaseClassTag == "")
                            {
                                returnError = true;
                                returnErrorMessage = "Base class expected";
                                return LiquidClass.None;
                            }

                            parser.RequireToken(TokenType.Delimiter, (int)Delimiter.Period);
                            token = parser.Next();

                            Method method = symbolTable.GetMethod(compiler.BaseClassTag, token.Lexeme);
                            if (method == null)
                            {
                                // A missing base method throws at once instead of setting the soft
                                // flag, so no other hint is tried for it.
                                throw new CompilerException("Base method expected");
                            }

                            TargetInheritedMethod(ref method);
                            if (returnError == true)
                            {
                                return LiquidClass.None;
                            }

                            results = method.ReturnLiquidType.Class;
                            // TargetInheritedMethod leaves the return value in register 0, and it
                            // is pushed here under the method's return class; unlike the Method
                            // case, no widening toward the hint is applied.
                            codeBuckets.SubExpr.PushRegister0(results);

                            return results;
                        }
                    }
                    break;
            }

            // Any token not handled above, including identifiers Target could not resolve and
            // keywords other than new and base, is read as a plain operand.
            return parseSubExprOperand(hint);
        }

        /// <summary>
        /// Parse a subexpression operand.
        /// </summary>
        private LiquidClass parseSubExprOperand(LiquidClass hint)
        {
            // Consumes exactly one token and emits a constant or keyword value, pushing it; any
            // other token sets "Valid operand expected", which makes the hint loop rewind.
            LiquidClass results = LiquidClass.None;

            Token token = parser.Next();
            switch (token.Type)
            {
                case TokenType.Byte:
                    results = codeBuckets.SubExpr.ConstRegister0(LiquidClass.Byte, token.Data, token.ExtraData, hint);
                    codeBuckets.SubExpr.PushRegister0(results);
                    return results;

                case TokenType.Short:
                    results = codeBuckets.SubExpr.ConstRegister0(LiquidClass.Short, token.Data, token.ExtraData, hint);
                    codeBuckets.SubExpr.PushRegister0(results);
                    return results;

                case TokenType.Int:
                    results = codeBuckets.SubExpr.ConstRegister0(LiquidClass.Int, token.Data, token.ExtraData, hint);
                    codeBuckets.SubExpr.PushRegister0(results);

                    return results;

                case TokenType.Long:
                    // A literal with a type suffix ignores the hint: a Long literal ending in L, a
                    // Float ending in f and a Double ending in d pass their own class, so a hint
                    // such as Byte cannot change them. Without the suffix the current hint goes to
                    // ConstRegister0, which returns the class it loaded.
                    results = codeBuckets.SubExpr.ConstRegister0(LiquidClass.Long, token.Data, token.ExtraData,
                        token.Lexeme[token.Lexeme.Length - 1] == 'L' ? LiquidClass.Long : hint);
                    codeBuckets.SubExpr.PushRegister0(results);
                    return results;

                case TokenType.Float:
                    results = codeBuckets.SubExpr.ConstRegister0(LiquidClass.Float, token.Data, token.ExtraData,
                        token.Lexeme[token.Lexeme.Length - 1] == 'f' ? LiquidClass.Float : hint);
                    codeBuckets.SubExpr.PushRegister0(results);
                    return results;

                case TokenType.Double:
                    results = codeBuckets.SubExpr.ConstRegister0(LiquidClass.Double, token.Data, token.ExtraData,
                        token.Lexeme[token.Lexeme.Length - 1] == 'd' ? LiquidClass.Double : hint);
                    codeBuckets.SubExpr.PushRegister0(results);
                    return results;

                case TokenType.String:
                    results = codeBuckets.SubExpr.ConstRegister0(LiquidClass.String, token.Data, token.ExtraData, hint);
                    codeBuckets.SubExpr.PushRegister0(results);
                    return results;

                case TokenType.Path:
                    // A path literal is loaded with class String, so its result class is what
                    // ConstRegister0 returns for String under the hint, never Path from this case.
                    results = codeBuckets.SubExpr.ConstRegister0(LiquidClass.String, token.Data, token.ExtraData, hint);
                    codeBuckets.SubExpr.PushRegister0(results);
                    return results;

                case TokenType.Color:
                    results = codeBuckets.SubExpr.ConstRegister0(LiquidClass.Color, token.Data, token.ExtraData, hint);
                    codeBuckets.SubExpr.PushRegister0(results);
                    return results;

                case TokenType.Keyword:
                    switch ((Keyword)token.Data)
                    {
                        case Keyword.Null:
                            // null, true and false each load an integer constant into register 0
                            // and push it; null and false both load 0, and only the returned class
                            // tells them apart.
                            codeBuckets.SubExpr.Emit(pCode.ConstA0, 0);
                            codeBuckets.SubExpr.Emit(pCode.PushA0);
                            return LiquidClass.Null;

                        case Keyword.True:
                            codeBuckets.SubExpr.Emit(pCode.ConstA0, 1);
                            codeBuckets.SubExpr.Emit(pCode.PushA0);
                            return LiquidClass.Bool;

                        case Keyword.False:
                            codeBuckets.SubExpr.Emit(pCode.ConstA0, 0);
                            codeBuckets.SubExpr.Emit(pCode.PushA0);
                            return LiquidClass.Bool;

                        case Keyword.This:
                            // this and process emit their object, Copy it and push it; the result
                            // class is looked up from the class tag of the class being compiled or
                            // of the process class.
                            codeBuckets.SubExpr.Emit(pCode.This);
                            codeBuckets.SubExpr.Emit(pCode.Copy);
                            codeBuckets.SubExpr.Emit(pCode.PushA0);
                            results = symbolTable.FindClass(compiler.ClassTag);
                            return results;

                        case Keyword.Process:
                            codeBuckets.SubExpr.Emit(pCode.Process);
                            codeBuckets.SubExpr.Emit(pCode.Copy);
                            codeBuckets.SubExpr.Emit(pCode.PushA0);
                            results = symbolTable.FindClass(compiler.ProcessClassTag);
                            return results;
                    }
                    break;
            }

            returnError = true;
            returnErrorMessage = "Valid operand expected";
            return LiquidClass.None;
        }

        /// <summary>
        /// Parse arguments and return a signature
        /// </summary>
        private string parseSignature()
        {
            // Builds an overload key such as (Int,String) from the argument expressions without
            // keeping their code. Once the closing parenthesis is found the cursor is rewound to
            // the first argument, so parseArgumentList can parse them again with the matched
            // parameter classes. An argument of class None is written as null and a ref argument
            // gets a leading *, for example (*Int,null). An empty list returns () without
            // consuming the parenthesis.
            if (parser.IsNextToken(TokenType.Delimiter, (int)Delimiter.CloseParen))
            {
                return "()";
            }

            int savePoint = parser.Cursor;
            bool isRef = false;
            string className = "";
            string signature = "";
            
            while (true)
            {
                if (parser.IsNextToken(TokenType.Keyword, (int)Keyword.Ref))
                {
                    parser.Next();
                    isRef = true;
                }
                else
                {
                    isRef = false;
                }

                // ParseExpr chooses the argument's class by the hint trial and restores SubExpr,
                // so only the class is used here; the argument's optimized code is left in Expr.
                LiquidType liquidType = ParseExpr();

                if (returnError == true)
                {
                    return "";
                }

                if (liquidType.Class == LiquidClass.None)
                {
                    className = "null";
                }
                else
                {
                    className = symbolTable.GetClassTag(liquidType.Class, liquidType.Subclass);
                }

                if (isRef == true)
                {
                    signature += "*";
                }

                signature += className;

                // The separator is consumed: a closing parenthesis ends the list and rewinds, a
                // comma continues with the next argument, and any other token ends the loop with
                // ") expected".
                Token token = parser.Next();
                if (token.Type == TokenType.Delimiter && token.Data == (int)Delimiter.CloseParen)
                {
                    parser.Goto(savePoint);   // rewind 
                    return "(" + signature + ")";
                }

                if (token.Type != TokenType.Delimiter || token.Data != (int)Delimiter.Comma)
                {
                    break;
                }

                signature += ",";
            }
            
            returnError = true;
            returnErrorMessage = ") expected";
            return "";
        }

        /// <summary>
        /// Parse an argument list
        /// </summary>
        private void parseArgumentList(string signature, LiquidClass collectionSubclass = LiquidClass.None)
        {
            // Parses each argument again, converted to its parameter class from the matched
            // signature, and inserts its code into SubExpr at the position recorded on entry.
            // Inserting every argument at that same index puts later arguments ahead of earlier
            // ones, so for f(a, b) the code pushes b before a. Each argument's pop goes into
            // Cleanup for the caller to append after the call.
            if (signature == "()")
            {
                return;
            }

            // Each argument is parsed into Expr, so the caller's Expr is saved and restored at the
            // end.
            CodeBucket source = codeBuckets.Expr.Copy();

            int insertIndex = codeBuckets.SubExpr.Count;

            // Spaces, parentheses and brackets are trimmed from the ends and the rest split on
            // commas; (Int,String) gives Int and String, and empty entries are dropped.
            string[] arguments = signature.Trim(new char[] { ' ', '(', ')', '[', ']' }).Split(new char[] { ',' },
            StringSplitOptions.RemoveEmptyEntries);


            for (int i = 0; i < arguments.Length; i++)
            {
                string str = arguments[i];
                bool isRef = false;

                LiquidClass parameterClass = LiquidClass.None;
                LiquidClass parameterSubclass = LiquidClass.None;

                // A parameter named subclass takes the class the caller supplies, which for a
                // method called on a field is the field's subclass.
                if (str == "subclass")
                {
                    parameterClass = collectionSubclass;
                }
                else
                {
                    symbolTable.FindClass(str, out parameterClass, out parameterSubclass);
                }

                compiler.Parser.Peek();    // for errors

                // isExplicitCast false allows only widening to the parameter class, for example an
                // Int argument to a Long parameter; the argument's code is left in Expr.
                LiquidType liquidType = ParseExprTo(parameterClass, false);

                if (returnError == true)
                {
                    return;
                }

                // A mismatch between the parameter's subclass and the argument's subclass
                // is accepted only when one side is the generic Subclass marker.
                if (parameterSubclass != LiquidClass.Subclass && liquidType.Subclass != LiquidClass.Subclass &&
                    parameterSubclass != liquidType.Subclass)
                {
                    throw new NotImplementedException();
                }

                if (isRef == false)
                {
                    // The push closes the argument's code and the matching pop goes into Cleanup,
                    // so each argument occupies one stack slot for the duration of the call.
                    codeBuckets.Expr.PushRegister0(liquidType.Class);
                    codeBuckets.Cleanup.PopAndFreeRegister1(liquidType.Class);

                    codeBuckets.SubExpr.Insert(codeBuckets.Expr, insertIndex);
                }
                else
                {
                    throw new NotImplementedException();
                }

                // A comma is required between arguments but not after the last; the closing
                // parenthesis is left for the caller to require.
                if (i < arguments.Length - 1)
                {
                    parser.RequireToken(TokenType.Delimiter, (int)Delimiter.Comma);
                }
            }
            
            codeBuckets.Expr.Set(source);
        }
        
        /// <summary>
        /// Parse constructor.
        /// </summary>
        private LiquidClass parseConstructor(Token token)
        {
            // Compiles the object creation after new: the class token's Data holds the class and
            // its Subclass the element class. Abstract classes are refused. A lexeme ending in []
            // builds an Array instead, and collection classes must name an element class;
            // otherwise the argument list is matched to a Constructor overload and the constructor
            // is called on a New object.
            LiquidClass results = (LiquidClass)token.Data;
            if (symbolTable.IsAbstract(results) == true)
            {
                returnError = true;
                returnErrorMessage = "Can't instantiate an abstract class";
                return LiquidClass.None;
            }

            LiquidClass liquidSubclass = (LiquidClass)token.Subclass;

            string className = symbolTable.GetClassTag(results);

            int nameAlias = aliasTable.NewClassAlias(className);
            int subclassAlias = 0;

            // The array form always uses Array's parameterless Constructor, tags the element class
            // with a Subclass instruction, and then reads an optional {...} initializer; no
            // argument list is parsed, and the class returned is the token's class.
            if (token.Lexeme.EndsWith("[]"))
            {
                Method arrayConstructor = symbolTable.MatchMethod("Array", "Constructor", "()");
                nameAlias = aliasTable.NewClassAlias("Array");

                // A built-in element class is encoded directly by its enum value, while a user
                // class is encoded by its class alias index; both go into the Subclass
                // instruction.
                subclassAlias = symbolTable.IsBuiltInType(liquidSubclass) == true
                    ? (int)liquidSubclass : aliasTable.NewClassAlias(symbolTable.GetClassTag(liquidSubclass));

                codeBuckets.SubExpr.Emit(pCode.Subclass, subclassAlias);
                codeBuckets.SubExpr.Emit(pCode.New, nameAlias);
                invokeMethod(codeBuckets.SubExpr, arrayConstructor);

                if (returnError == true)
                {
                    return LiquidClass.None;
                }

                parseCollection(token);

                return results;
            }
            else if (symbolTable.IsClassA(results, LiquidClass.Collection) && liquidSubclass == LiquidClass.None)
            {                
                returnError = true;
                returnErrorMessage = "Valid subclass expected";
                return LiquidClass.None;
            }
            
            // Cleanup may belong to an enclosing call of which this constructor is an argument, so
            // it is saved, cleared for this constructor's own argument pops, and restored once
            // those have been appended.
            CodeBucket cleanSaveCodeBucket = codeBuckets.Cleanup.Copy();

            parser.RequireToken(TokenType.Delimiter, (int)Delimiter.OpenParen);
            // parseSignature rewinds to the first argument after building the key, so
            // parseArgumentList below reads the arguments again against the matched parameter
            // classes.
            string signature = parseSignature();

            Method method = symbolTable.MatchMethod(className, "Constructor", signature);
            if (method == null)
            {
                returnError = true;
                returnErrorMessage = "Valid method expected";
                return LiquidClass.None;
            }

            // The matched constructor's declared parameter list replaces the argument key, so each
            // argument is converted to the declared class rather than kept as written.
            signature = method.Parameters;

            // Private and protected constructors are usable only while compiling their own class;
            // from any other class both are refused, with no check for derived classes.
            if (className != compiler.ClassTag)
            {
                if (method.AccessModifier == AccessModifier.Private)
                {
                    returnError = true;
                    returnErrorMessage = "Constructor marked private";
                    return LiquidClass.None;
                }

                if (method.AccessModifier == AccessModifier.Protected)
                {
                    returnError = true;
                    returnErrorMessage = "Constructor marked protected";
                    return LiquidClass.None;
                }
            }

            codeBuckets.Cleanup.Clear();

            // The argument pushes are emitted before New, so they are already on the stack when
            // the constructor is invoked.
            parseArgumentList(signature);

            if (liquidSubclass == LiquidClass.None)
            {
                codeBuckets.SubExpr.Emit(pCode.New, nameAlias);

                invokeMethod(codeBuckets.SubExpr, method);
                if (returnError == true)
                {
                    return LiquidClass.None;
                }
            }
            else
            {
                // Same encoding as the array form: enum value for a built-in element class, class
                // alias index for a user class.
                subclassAlias = symbolTable.IsBuiltInType(liquidSubclass) == true
                    ? (int)liquidSubclass : aliasTable.NewClassAlias(symbolTable.GetClassTag(liquidSubclass));

                codeBuckets.SubExpr.Emit(pCode.Subclass, subclassAlias);
                codeBuckets.SubExpr.Emit(pCode.New, nameAlias);
                invokeMethod(codeBuckets.SubExpr, method);
                if (returnError == true)
                {
                    return LiquidClass.None;
                }
            }

            // The argument pops collected in Cleanup run after the constructor call, releasing the
            // argument slots.
            codeBuckets.SubExpr.Append(codeBuckets.Cleanup);

            // The parenthesis is required only after the pops are appended, so an error here still
            // leaves the call code complete.
            parser.RequireToken(TokenType.Delimiter, (int)Delimiter.CloseParen);

            codeBuckets.Cleanup.Set(cleanSaveCodeBucket);

            // After the argument list, any Collection class may also take a {...} initializer.
            if (symbolTable.IsClassA(results, LiquidClass.Collection) == true)
            {
                parseCollection(token);
            }

            return results;
        }

        /// <summary>
        /// Handle collection initializers.
        /// </summary>
        private void parseCollection(Token token)
        {
            // Reads an optional braced initializer after a collection is created; without a {
            // nothing is emitted. The collection is pushed, and for each element its value is
            // pushed, then PointSP -1, LoadA0 and InitNext are emitted and the element popped, so
            // only the collection remains between elements. The element count is then passed to
            // InitStop and the collection popped back into register 0.
            if (!parser.IsNextToken(TokenType.Delimiter, (int)Delimiter.OpenCurlyBrace))
            {
                return;
            }

            parser.Next();

            LiquidClass results = (LiquidClass)token.Data;
            LiquidClass liquidSubclass = (LiquidClass)token.Subclass;

            string className = symbolTable.GetClassTag(results);
            int nameAlias = aliasTable.NewClassAlias(className);

            codeBuckets.SubExpr.Emit(pCode.PushA0);

            int elementCount = 0;

            while (true)
            {
                // Each element is converted losslessly to the element class, for example an Int
                // element to Long for a Long collection; ParseExprTo leaves the code in Expr,
                // which is appended.
                LiquidType liquidType = ParseExprTo(liquidSubclass);

                codeBuckets.SubExpr.Append(codeBuckets.Expr);
                codeBuckets.SubExpr.PushRegister0(liquidType.Class);
                codeBuckets.SubExpr.Emit(pCode.PointSP, -1);
                codeBuckets.SubExpr.Emit(pCode.LoadA0);
                codeBuckets.SubExpr.Emit(pCode.InitNext);
                codeBuckets.SubExpr.PopAndFreeRegister1(liquidType.Class);

                // elementCount counts the elements added. For example, {1, 2, 3} leaves it at 3, and
                // that count is passed to InitStop.
                elementCount++;
                // The separator decides: } ends the list, a comma continues, and anything else
                // sets "} expected". An element is parsed before any separator is read, so an
                // empty {} or a trailing comma makes the element parse fail.
                token = parser.Next();

                if (token.Type == TokenType.Delimiter && token.Data == (int)Delimiter.CloseCurlyBrace)
                {
                    break;
                }

                if (token.Type == TokenType.Delimiter && token.Data == (int)Delimiter.Comma)
                {
                    continue;
                }

                returnError = true;
                returnErrorMessage = "} expected";
                return;
            }

            // The count is pushed and the same PointSP -1 and LoadA0 pattern used for elements
            // precedes InitStop; DecrSP 1 then drops the count slot and PopA0 takes the collection
            // back.
            codeBuckets.SubExpr.Emit(pCode.ConstA0, elementCount);
            codeBuckets.SubExpr.Emit(pCode.PushA0);
            codeBuckets.SubExpr.Emit(pCode.PointSP, -1);
            codeBuckets.SubExpr.Emit(pCode.LoadA0);
            codeBuckets.SubExpr.Emit(pCode.InitStop);
            codeBuckets.SubExpr.Emit(pCode.DecrSP, 1);
            codeBuckets.SubExpr.Emit(pCode.PopA0);
        }

        /// <summary>
        /// Compile a token into target code.
        /// </summary>
        public Token Target(Token token)
        {
            // Resolves a name and its member chain into addressing code in the Target bucket and
            // returns the token retyped: a field chain stays Field with its final member, while
            // methods and functions are compiled as calls here and come back as Method or
            // Function. Each .member adds PointMicro and each [index] goes through targetIndex. On
            // error the flag is set and default(Token) returned.
            Field field;
            Method method;
            Function function;
            string classTag = "";

            // Every operand starts its addressing afresh; code from the previous Target call would
            // otherwise address the wrong field.
            codeBuckets.Target.Clear();

            field = token.Field;
            if (field != null)
            {
                // A field declared in a function is addressed from the base pointer, a class field
                // through PointMacro, and a field with neither tag as a global. Class fields are
                // refused while compiling a function.
                if (field.FunctionTag != "")
                {
                    codeBuckets.Target.Emit(pCode.PointBP, field.Address);
                }
                else if (field.ClassTag != "")
                {
                    if (compiler.IsFunction == true)
                    {
                        returnError = true;
                        returnErrorMessage = "Function can't access class fields";
                        return default;
                    }
                    codeBuckets.Target.Emit(pCode.PointMacro, field.Address);
                }
                else
                {
                    codeBuckets.Target.Emit(pCode.PointGlobal, field.Address);
                }
                
                // The field's class tag becomes the scope for the first .member lookup in the loop
                // below.
                classTag = symbolTable.GetClassTag(field.LiquidType.Class);
            }
            else
            {
                if (token.Type == TokenType.Class)
                {
                    // Class.member: if member names a function of that class, it is compiled as a
                    // qualified function call with access checked. Otherwise the cursor is rewound
                    // to the period and classTag cleared, and the class token comes back
                    // unchanged, since only identifiers are looked up further.
                    if (parser.IsNextToken(TokenType.Delimiter, (int)Delimiter.Period))
                    {
                        int savePoint = parser.Cursor;

                        classTag = symbolTable.GetClassTag((LiquidClass)token.Data);

                        parser.Next();
                        Token memberToken = parser.Next();
                        if (memberToken.Type == TokenType.Identifier)
                        {
                            function = symbolTable.GetFunction(classTag, memberToken.Lexeme);

                            if (function != null)
                            {
                                // Private and protected functions are callable only while
                                // compiling their own class, the same rule as for fields, methods
                                // and constructors.
                                if (compiler.ClassTag != classTag)
                                {
                                    if (function.AccessModifier == AccessModifier.Private)
                                    {
                                        returnError = true;
                                        returnErrorMessage = "Function is marked private";
                                        return default;
                                    }

                                    if (function.AccessModifier == AccessModifier.Protected)
                                    {
                                        returnError = true;
                                        returnErrorMessage = "Function is marked protected";
                                        return default;
                                    }
                                }
                                return targetFunctionToken(token, function);
                            }
                        }

                        parser.Goto(savePoint);   // rewind
                        classTag = "";
                    }
                }

                // Only an identifier can still name a method or function; any other token is
                // returned as it is.
                if (token.Type != TokenType.Identifier)
                {
                    return token;
                }

                // With no qualifying class, a method is looked up under classTag as it stands,
                // then in the class being compiled, then in the process class; functions are
                // searched in the same order only when no method matched, so a method shadows a
                // function of the same name.
                method = symbolTable.GetMethod(classTag, token.Lexeme);

                // not found in the specified class - try compilation and built-in classes
                if (classTag == "")
                {
                    if (method == null)
                    {                            
                        method = symbolTable.GetMethod(compiler.ClassTag, token.Lexeme);
                    }
                    if (method == null)
                    {                            
                        method = symbolTable.GetMethod(compiler.ProcessClassTag, token.Lexeme);
                    }
                }

                if (method != null)
                {
                    // field is null on this path, so targetMethodToken uses no subclass hint.
                    return targetMethodToken(token, method, field);
                }

                function = symbolTable.GetFunction(classTag, token.Lexeme);

                // not found in the specified class - try compilation and built-in classes
                if (classTag == "")
                {
                    if (function == null)
                    {                            
                        function = symbolTable.GetFunction(compiler.ClassTag, token.Lexeme);
                    }
                    if (function == null)
                    {                            
                        function = symbolTable.GetFunction(compiler.ProcessClassTag, token.Lexeme);
                    }
                }

                if (function != null)
                {
                    return targetFunctionToken(token, function);
                }

                return token;
            }
            
            // Walks .member and [index] suffixes after a field. Each [i] retypes the token as an
            // element field of the collection's subclass; each .name must be a field or method of
            // the current class tag and pass the access check. A field adds PointMicro and
            // continues; a method ends the chain and is compiled as a call.
            while (true)
            {
                if (!parser.IsNextToken(TokenType.Delimiter, (int)Delimiter.Period))
                {
                    if (!parser.IsNextToken(TokenType.Delimiter, (int)Delimiter.OpenBrace))
                    {
                        return token;
                    }

                    parser.Next();

                    // An empty [] after a field consumes both brackets and returns the field
                    // itself, with no indexing code.
                    if (parser.IsNextToken(TokenType.Delimiter, (int)Delimiter.CloseBrace))
                    {
                        parser.Next();
                        return token;
                    }

                    // The element class becomes the scope for a following .member: for a field
                    // whose subclass is C, x[0].y looks up y in C.
                    classTag = symbolTable.GetClassTag(field.LiquidType.Subclass);
                    targetIndex(field.LiquidType.Class, field.LiquidType.Subclass);
                    parser.RequireToken(TokenType.Delimiter, (int)Delimiter.CloseBrace);

                    // The element is a copy of the original field with its class set to the
                    // collection's subclass and no subclass, so later loads treat x[i] as a value
                    // of the element class; the Address is copied unchanged because the index code
                    // is already in Target.
                    token.Type = TokenType.Field;
                    Field elementField = new Field
                    {
                        AccessModifier = field.AccessModifier,
                        IsRef = field.IsRef,
                        ClassTag = field.ClassTag,
                        FunctionTag = field.FunctionTag,
                        Tag = field.Tag,
                        LiquidType = new LiquidType(field.LiquidType.Subclass, LiquidClass.None),
                        Address = field.Address
                    };
                    token.Field = elementField;

                    if (!parser.IsNextToken(TokenType.Delimiter, (int)Delimiter.Period))
                    {
                        return token;
                    }
                }

                parser.Next();
                token = parser.Next();

                if (token.Type == TokenType.Identifier)
                {
                    // An identifier after the period is first tried as a field of the current
                    // class tag; if found, the token is retyped as that field.
                    Field memberField = symbolTable.GetField(classTag, "", token.Lexeme);
                    if (memberField != null)
                    {
                        token.Type = TokenType.Field;
                        token.Field = memberField;
                    }
                }

                if (token.Type == TokenType.Field)
                {
                    field = token.Field;
                    if (field != null)
                    {
                        if (compiler.ClassTag != classTag)
                        {
                            if (field.AccessModifier == AccessModifier.Private)
                            {
                                returnError = true;
                                returnErrorMessage = "Field is marked private";
                                return default;
                            }

                            if (field.AccessModifier == AccessModifier.Protected)
                            {
                                returnError = true;
                                returnErrorMessage = "Field is marked protected";
                                return default;
                            }
                        }

                        // The member's address is added to the addressing code with PointMicro,
                        // and the scope moves to the member's class for the next suffix.
                        codeBuckets.Target.Emit(pCode.PointMicro, field.Address);
                        classTag = symbolTable.GetClassTag(field.LiquidType.Class);

                        continue;
                    }
                }

                if (token.Type == TokenType.Identifier)
                {
                    method = symbolTable.GetMethod(classTag, token.Lexeme);

                    if (method != null)
                    {
                        if (compiler.ClassTag != classTag)
                        {
                            if (method.AccessModifier == AccessModifier.Private)
                            {
                                returnError = true;
                                returnErrorMessage = "Method is marked private";
                                return default;
                            }

                            if (method.AccessModifier == AccessModifier.Protected)
                            {
                                returnError = true;
                                returnErrorMessage = "Method is marked protected";
                                return default;
                            }
                        }
                        return targetMethodToken(token, method, field);
                    }
                }

                // A member that is neither a field nor a method of the current class tag ends the
                // chain with "Undeclared identifier".
                returnError = true;
                returnErrorMessage = "Undeclared identifier";
                return default;
            }
        }

        /// <summary>
        /// Compile a method call into target code and mark the token as a method.
        /// </summary>
        private Token targetMethodToken(Token token, Method method, Field field)
        {
            // For a method reached through a field, the field's subclass is the hint that resolves
            // parameters named subclass and a Subclass return type; for an unqualified call the
            // hint is None.
            LiquidClass hint = field != null ? field.LiquidType.Subclass : LiquidClass.None;
            TargetMethod(ref method, hint);
            if (returnError == true)
            {
                return default;
            }
            token.Type = TokenType.Method;

            // A generic return type is made concrete by giving the token a copy of the Method with
            // its return class set to the hint, so a method returning Subclass called on a field
            // whose subclass is Int reports Int; the symbol table's Method object itself is left
            // unchanged.
            if (method.ReturnLiquidType.Class == LiquidClass.Subclass)
            {
                Method concreteMethod = new Method
                {
                    AccessModifier = method.AccessModifier,
                    IsVirtual = method.IsVirtual,
                    ClassTag = method.ClassTag,
                    Tag = method.Tag,
                    Parameters = method.Parameters,
                    ReturnLiquidType = new LiquidType(hint, LiquidClass.None),
                    Target = method.Target,
                    MemoryRequired = method.MemoryRequired
                };
                token.Method = concreteMethod;
            }
            else
            {
                token.Method = method;
            }

            return token;
        }

        /// <summary>
        /// Compile a function call into target code and mark the token as a function.
        /// </summary>
        private Token targetFunctionToken(Token token, Function function)
        {
            // targetFunction consumes the argument list and emits the call; the token is retyped
            // only if that succeeded.
            targetFunction(ref function);
            if (returnError == true)
            {
                return default;
            }
            token.Type = TokenType.Function;
            token.Function = function;

            return token;
        }

        /// <summary>
        /// Invoke method.
        /// </summary>
        private void invokeMethod(CodeBucket codeBucket, Method method,
            LiquidClass liquidClass = LiquidClass.None, LiquidClass liquidSubclass = LiquidClass.None)
        {
            // Emits the call for a method. A virtual method goes through a VTable alias keyed by
            // return type tag, name and parameters; a method with Target.Address -1 is an external
            // stub written as library|name; any other gets a Call through the jump table to a
            // label such as beginf#C|T:Sum(Int,Int). With liquidClass set, the Class variants are
            // emitted and that class replaces the method's own class in these keys.
            if (method == null)
            {
                returnError = true;
                returnErrorMessage = "Valid method expected";
                return;
            }

            int alias = 0;

            if (liquidClass == LiquidClass.None)
            {
                if (method.IsVirtual == true)
                {
                    alias = aliasTable.NewVirtualMethodAlias(method.ClassTag,
                        symbolTable.GetTypeTag(method.ReturnLiquidType) + ":" + method.Tag + method.Parameters);
                    codeBucket.Emit(pCode.VTable, alias);
                }
                else if (method.Target.Address == -1)
                {
                    string stub = method.Stub;

                    // The stub text is split at its first |: the part before it names the library
                    // and the rest the entry, and the stub alias pairs the two.
                    int separatorIndex = stub.IndexOf('|');
                    string library = stub.Substring(0, separatorIndex);
                    stub = stub.Substring(separatorIndex + 1);

                    alias = aliasTable.NewStubAlias(library, stub);
                    codeBucket.Emit(pCode.Stub, alias);
                }
                else
                {
                    // AddJump records the label with the parser's current line number, and its
                    // return value is the Call operand.
                    codeBucket.Emit(pCode.Call,
                        jumpTable.AddJump(parser.LineNumber, "beginf#" + method.ClassTag + "|" +
                        symbolTable.GetTypeTag(method.ReturnLiquidType) + ":" + method.Tag + method.Parameters));
                }
            }
            else
            {
                string className = symbolTable.GetClassTag(liquidClass);
                int nameAlias = aliasTable.NewClassAlias(className);

                if (method.IsVirtual == true)
                {
                    alias = aliasTable.NewVirtualMethodAlias(className,
                        symbolTable.GetTypeTag(method.ReturnLiquidType) + ":" + method.Tag + method.Parameters);
                    codeBucket.Emit(pCode.VTableClass, nameAlias, alias);
                }
                else if (method.Target.Address == -1)
                {
                    string stub = method.Stub;

                    int separatorIndex = stub.IndexOf('|');
                    stub = stub.Substring(separatorIndex + 1);

                    // In the class variant the library part is dropped and the class name takes
                    // its place in the stub alias.
                    alias = aliasTable.NewStubAlias(className, stub);
                    codeBucket.Emit(pCode.StubClass, nameAlias, alias);
                }
                else
                {
                    codeBucket.Emit(pCode.CallClass, nameAlias,
                        jumpTable.AddJump(parser.LineNumber, "beginf#" + className + "|" +
                        symbolTable.GetTypeTag(method.ReturnLiquidType) + ":" + method.Tag + method.Parameters));
                }
            }

            // After the call the return value is popped into register 0, with a Subclass return
            // resolved to the given subclass; nothing is popped for a None class. String and Path
            // results are followed by WAdopt.
            LiquidClass results = method.ReturnLiquidType.Class;

            if (results == LiquidClass.Subclass)
            {
                results = liquidSubclass;
            }

            if (results != LiquidClass.None)
            {
                codeBucket.PopRegister0(results);

                if (results == LiquidClass.String || results == LiquidClass.Path)
                {
                    codeBucket.Emit(pCode.WAdopt);
                }
            }
        }

        /// <summary>
        /// Invoke function.
        /// </summary>
        private void invokeFunction(CodeBucket codeBucket, Function function)
        {
            // Emits a function call. A positive Inline value is emitted as the instruction itself,
            // with no call. Otherwise Process is emitted first, followed by an API stub call when
            // Target.Address is -1 or a Call through the jump table. The return value is popped
            // into register 0 unless its class is None, and only String results get WAdopt,
            // whereas methods add it for Path as well.
            if (function == null)
            {
                returnError = true;
                returnErrorMessage = "Valid function expected";
                return;
            }

            if (function.Inline > 0)
            {
                codeBucket.Emit(function.Inline);
                return;
            }

            if (function.Target.Address == -1)
            {
                string stub = function.Stub;

                int separatorIndex = stub.IndexOf('|');
                string library = stub.Substring(0, separatorIndex);
                stub = stub.Substring(separatorIndex + 1);

                int alias = aliasTable.NewStubAlias(library, stub);
                codeBucket.Emit(pCode.Process);
                codeBucket.Emit(pCode.API, alias);
            }
            else
            {
                codeBucket.Emit(pCode.Process);
                codeBucket.Emit(pCode.Call, jumpTable.AddJump(parser.LineNumber, "beginf#" +
                    function.ClassTag + "|" + symbolTable.GetTypeTag(function.ReturnLiquidType) + ":" + function.Tag + function.Parameters));
            }

            LiquidClass results = function.ReturnLiquidType.Class;
            if (results != LiquidClass.None)
            {
                codeBucket.PopRegister0(results);

                if (results == LiquidClass.String)
                {
                    codeBucket.Emit(pCode.WAdopt);
                }
            }
        }

        /// <summary>
        /// Handle collection indexer.
        /// </summary>
        private void targetIndex(LiquidClass collectionLiquidClass, LiquidClass collectionLiquidSubclass)
        {
            // Index code goes into indexCode and the matching pops into indexCleanup. The pops are
            // appended after the element is addressed, so the indices are released last.
            CodeBucket indexCode = new CodeBucket(lexer);
            CodeBucket indexCleanup = new CodeBucket(lexer);
            // Expr serves as scratch for each index expression and is restored at the end; Target
            // is saved because the collection's addressing code has to follow the index code.
            CodeBucket saveExpr = codeBuckets.Expr.Copy();
            CodeBucket saveTarget = codeBuckets.Target.Copy();

            string signature = "";
            while (true)
            {
                // Each index is parsed by the hint trial, so its class is whichever hint succeeded
                // first; that class feeds both the push and the lookup key.
                LiquidType liquidType = ParseExpr();

                codeBuckets.Expr.PushRegister0(liquidType.Class);
                indexCleanup.PopAndFreeRegister1(liquidType.Class);

                // Each index is inserted at the front of indexCode, so indices are pushed last to
                // first, in the same way as call arguments.
                indexCode.Insert(codeBuckets.Expr, 0);

                // The index classes form the lookup key, for example [Int,Int] for m[i, j], used
                // to find an Index method on the collection class.
                signature += symbolTable.GetClassTag(liquidType.Class);

                if (!parser.IsNextToken(TokenType.Delimiter, (int)Delimiter.Comma))
                {
                    break;
                }

                signature += ",";
                parser.Next();
            }
            
            // Target is rebuilt as the index pushes, then the collection's addressing code, then
            // LoadA0, so the collection reference is in register 0 when the indexing instruction
            // runs.
            codeBuckets.Target.Clear();
            codeBuckets.Target.Append(indexCode);
            codeBuckets.Target.Append(saveTarget);
            codeBuckets.Target.Emit(pCode.LoadA0);

            string className = symbolTable.GetClassTag(collectionLiquidClass);

            // A class's own Index method with a matching key takes priority; otherwise Array,
            // Matrix, List and HashTable are tested in that order with IsClassA, so a class
            // derived from one of them uses that kind's point instruction.
            Method method = symbolTable.MatchMethod(className, "Index", "[" + signature + "]");
            if (method != null)
            {
                invokeMethod(codeBuckets.Target, method);
            }
            else if (symbolTable.IsClassA(collectionLiquidClass, LiquidClass.Array))
            {
                codeBuckets.Target.Emit(pCode.PointArray);
            }
            else if (symbolTable.IsClassA(collectionLiquidClass, LiquidClass.Matrix))
            {
                codeBuckets.Target.Emit(pCode.PointMatrix);
            }
            else if (symbolTable.IsClassA(collectionLiquidClass, LiquidClass.List))
            {
                codeBuckets.Target.Emit(pCode.PointList);
            }
            else if (symbolTable.IsClassA(collectionLiquidClass, LiquidClass.HashTable))
            {
                codeBuckets.Target.Emit(pCode.PointHashTable);
            }
            else
            {
                returnError = true;
                returnErrorMessage = "Indexer not found";
                return;
            }

            codeBuckets.Target.Append(indexCleanup);
            // Expr is restored only on success; the error path above returns before this step.
            codeBuckets.Expr.Set(saveExpr);
        }

        /// <summary>
        /// Target a method.
        /// </summary>
        public void TargetMethod(ref Method method, LiquidClass liquidSubclass = LiquidClass.None)
        {
            // Consumes the argument list, matches the overload in the method's class by argument
            // signature, and emits the arguments, the object, the call and the argument pops into
            // SubExpr. The object is the Target bucket's code followed by LoadA0, or, when Target
            // is empty, this for the compiled class or process for the process class; for any
            // other class with empty Target no object instruction is emitted.
            string className = method.ClassTag;

            parser.RequireToken(TokenType.Delimiter, (int)Delimiter.OpenParen);

            // Target is copied before parseSignature because parsing the arguments can run Target
            // again for their own fields and overwrite it.
            CodeBucket saveTarget = codeBuckets.Target.Copy();            
            string signature = parseSignature();

            method = symbolTable.MatchMethod(className, method.Tag, signature);
            if (method == null)
            {
                returnError = true;
                returnErrorMessage = "Valid method expected";
                return;
            }

            if (saveTarget.Count == 0)
            {
                if (className == compiler.ClassTag)
                {
                    saveTarget.Emit(pCode.This);
                }
                else if (className == compiler.ProcessClassTag)
                {
                    saveTarget.Emit(pCode.Process);
                }
            }
            else
            {
                saveTarget.Emit(pCode.LoadA0);
            }

            LiquidType liquidType = method.ReturnLiquidType;

            // Class aliases are registered for the return class and subclass whenever they compare
            // greater than None, so those classes have alias entries.
            if (liquidType.Class > LiquidClass.None)
            {
                string returnClassTag = symbolTable.GetClassTag(liquidType.Class);
                aliasTable.NewClassAlias(returnClassTag);
            }

            if (liquidType.Subclass > LiquidClass.None)
            {
                string subTag = symbolTable.GetClassTag(liquidType.Subclass);
                aliasTable.NewClassAlias(subTag);
            }

            // parseArgumentList overwrites Expr and fills Cleanup, so both are saved and Cleanup
            // starts empty for this call's own pops.
            CodeBucket saveExpr = codeBuckets.Expr.Copy();
            CodeBucket saveCleanup = codeBuckets.Cleanup.Copy();
            codeBuckets.Cleanup.Clear();

            parseArgumentList(method.Parameters, liquidSubclass);
            
            // Arguments were inserted first, so the object code follows them and is loaded right
            // before the call instruction.
            codeBuckets.SubExpr.Append(saveTarget);

            invokeMethod(codeBuckets.SubExpr, method, LiquidClass.None, liquidSubclass);

            codeBuckets.SubExpr.Append(codeBuckets.Cleanup);

            parser.RequireToken(TokenType.Delimiter, (int)Delimiter.CloseParen);

            codeBuckets.Expr.Set(saveExpr);
            codeBuckets.Cleanup.Set(saveCleanup);

            // The caller reads the call's result subclass from exprLiquidSubclass.
            exprLiquidSubclass = method.ReturnLiquidType.Subclass;
        }

        /// <summary>
        /// Targett an inherited method (key word base.).
        /// </summary>
        public void TargetInheritedMethod(ref Method method)
        {
            // Compiles base.Name(...): the class is found from the method's ClassTag and the
            // overload matched there. Parameters named subclass take the method's return subclass,
            // the object is always this, and invokeMethod receives the base class so it emits
            // CallClass, VTableClass or StubClass naming that class rather than dispatching
            // through the object.
            LiquidClass baseLiquidClass = symbolTable.FindClass(method.ClassTag);
            string baseClassTag = symbolTable.GetClassTag(baseLiquidClass);

            parser.RequireToken(TokenType.Delimiter, (int)Delimiter.OpenParen);

            CodeBucket saveTarget = codeBuckets.Target.Copy();
            string signature = parseSignature();

            method = symbolTable.MatchMethod(baseClassTag, method.Tag, signature);
            if (method == null)
            {
                returnError = true;
                returnErrorMessage = "Valid method expected";
                return;
            }

            LiquidType liquidType = method.ReturnLiquidType;

            if (liquidType.Class > LiquidClass.None)
            {
                string returnClassTag = symbolTable.GetClassTag(liquidType.Class);
                aliasTable.NewClassAlias(returnClassTag);
            }

            if (liquidType.Subclass > LiquidClass.None)
            {
                string subTag = symbolTable.GetClassTag(liquidType.Subclass);
                aliasTable.NewClassAlias(subTag);
            }

            CodeBucket saveExpr = codeBuckets.Expr.Copy();
            CodeBucket saveCleanup = codeBuckets.Cleanup.Copy();
            codeBuckets.Cleanup.Clear();

            parseArgumentList(method.Parameters, method.ReturnLiquidType.Subclass);

            // this is emitted after the arguments, in the same position as the object in
            // TargetMethod.
            codeBuckets.SubExpr.Emit(pCode.This);

            invokeMethod(codeBuckets.SubExpr, method, baseLiquidClass);

            codeBuckets.SubExpr.Append(codeBuckets.Cleanup);

            parser.RequireToken(TokenType.Delimiter, (int)Delimiter.CloseParen);

            codeBuckets.Expr.Set(saveExpr);
            codeBuckets.Cleanup.Set(saveCleanup);

            exprLiquidSubclass = method.ReturnLiquidType.Subclass;
        }

        /// <summary>
        /// Targett a function.
        /// </summary>
        private void targetFunction(ref Function function)
        {
            // Without a following (, the function is called with no arguments using the overload
            // already found, and no closing parenthesis is required; with one, the overload is
            // matched by argument signature.
            string className = function.ClassTag;
            bool noArgsGiven = false;

            if (parser.IsNextToken(TokenType.Delimiter, (int)Delimiter.OpenParen))
            {
                parser.Next();
                string signature = parseSignature();

                function = symbolTable.MatchFunction(className, function.Tag, signature);
                if (function == null)
                {
                    returnError = true;
                    returnErrorMessage = "Valid function expected";
                    return;
                }
            }
            else
            {
                noArgsGiven = true;
            }

            LiquidType liquidType = function.ReturnLiquidType;

            if (liquidType.Class > LiquidClass.None)
            {
                string returnClassTag = symbolTable.GetClassTag(liquidType.Class);
                aliasTable.NewClassAlias(returnClassTag);
            }

            if (liquidType.Subclass > LiquidClass.None)
            {
                string subTag = symbolTable.GetClassTag(liquidType.Subclass);
                aliasTable.NewClassAlias(subTag);
            }

            CodeBucket saveExpr = codeBuckets.Expr.Copy();
            CodeBucket saveCleanup = codeBuckets.Cleanup.Copy();
            codeBuckets.Cleanup.Clear();

            // An inline function takes a single argument: its parameter list, trimmed as in (Int)
            // to Int, is looked up as one class, the argument is converted losslessly to it, and
            // its code is appended before the inline instruction.
            if (function.Inline > 0)
            {
                string parameterClassTag = function.Parameters.Trim(new char[] { ' ', '(', ')', '[', ']' });
                LiquidClass liquidClass = symbolTable.FindClass(parameterClassTag);

                ParseExprTo(liquidClass);
                codeBuckets.SubExpr.Append(codeBuckets.Expr);
            }
            else if (!noArgsGiven)
            {
                parseArgumentList(function.Parameters, function.ReturnLiquidType.Subclass);
            }

            invokeFunction(codeBuckets.SubExpr, function);

            // invokeFunction's only error sets the message, so a non-empty message ends the call
            // here.
            if (returnErrorMessage != "")
            {
                return;
            }

            codeBuckets.SubExpr.Append(codeBuckets.Cleanup);

            codeBuckets.Expr.Set(saveExpr);
            codeBuckets.Cleanup.Set(saveCleanup);

            if (!noArgsGiven)
            {
                parser.RequireToken(TokenType.Delimiter, (int)Delimiter.CloseParen);
            }

            exprLiquidSubclass = function.ReturnLiquidType.Subclass;
        }

        /// <summary>
        /// The peek helpers read the next token without consuming it and return None when it is of
        /// another type, so callers can compare against a specific value without testing the token
        /// type first.
        /// </summary>
        private Keyword peekKeyword()
        {
            Token token = parser.PeekAhead();
            if (token.Type != TokenType.Keyword)
            {
                return Keyword.None;
            }
            return (Keyword)token.Data;
        }

        private Delimiter peekDelimiter()
        {
            Token token = parser.PeekAhead();
            if (token.Type != TokenType.Delimiter)
            {
                return Delimiter.None;
            }
            return (Delimiter)token.Data;
        }

        /// <summary>
        /// Every precedence loop uses this to decide whether to continue; a non-operator token
        /// gives Operator.None and ends the loop.
        /// </summary>
        private Operator peekOperator()
        {
            Token token = parser.PeekAhead();
            if (token.Type != TokenType.Operator)
            {
                return Operator.None;
            }
            return (Operator)token.Data;
        }

        /// <summary>
        /// Maps a compound assignment to the instruction for the target's class: null for plain =,
        /// the integer set for Int, Short and Byte, the Q set for Long, and the D set for Float and
        /// Double, which has no shift or bitwise forms. String and Path accept only += as WJoin.
        /// Any other pairing throws, for example &lt;&lt;= on a Double or any compound operator on
        /// Bool.
        /// </summary>
        public pCode? TranslateAssignmentOperator(LiquidClass operand, Operator op)
        {
            if (op == Operator.Assign)
            {
                return null;
            }

            switch (operand)
            {
                case LiquidClass.Int:
                case LiquidClass.Short:
                case LiquidClass.Byte:
                    
                    switch (op)
                    {
                        case Operator.AssignAdd:
                            return pCode.Add;
                        case Operator.AssignSubtract:
                            return pCode.Sub;
                        case Operator.AssignModulus:
                            return pCode.Mod;
                        case Operator.AssignMultiply:
                            return pCode.Mult;
                        case Operator.AssignDivide:
                            return pCode.Div;
                        case Operator.AssignPower:
                            return pCode.Power;
                        case Operator.AssignShiftLeft:
                            return pCode.Shl;
                        case Operator.AssignShiftRight:
                            return pCode.Shr;
                        case Operator.AssignBinaryAnd:
                            return pCode.And;
                        case Operator.AssignBinaryXor:
                            return pCode.Xor;
                        case Operator.AssignBinaryOr:
                            return pCode.Or;
                    }
                    break;
                case LiquidClass.Long:
                    switch (op)
                    {
                        case Operator.AssignAdd:
                            return pCode.QAdd;
                        case Operator.AssignSubtract:
                            return pCode.QSub;
                        case Operator.AssignModulus:
                            return pCode.QMod;
                        case Operator.AssignMultiply:
                            return pCode.QMult;
                        case Operator.AssignDivide:
                            return pCode.QDiv;
                        case Operator.AssignPower:
                            return pCode.QPower;
                        case Operator.AssignShiftLeft:
                            return pCode.QShl;
                        case Operator.AssignShiftRight:
                            return pCode.QShr;
                        case Operator.AssignBinaryAnd:
                            return pCode.QAnd;
                        case Operator.AssignBinaryXor:
                            return pCode.QXor;
                        case Operator.AssignBinaryOr:
                            return pCode.QOr;
                    }
                    break;
                case LiquidClass.Double:
                case LiquidClass.Float:
                    switch (op)
                    {
                        case Operator.AssignAdd:
                            return pCode.DAdd;
                        case Operator.AssignSubtract:
                            return pCode.DSub;
                        case Operator.AssignModulus:
                            return pCode.DMod;
                        case Operator.AssignMultiply:
                            return pCode.DMult;
                        case Operator.AssignDivide:
                            return pCode.DDiv;
                        case Operator.AssignPower:
                            return pCode.DPower;
                    }
                    break;
                case LiquidClass.Path:
                case LiquidClass.String:
                    switch (op)
                    {
                        case Operator.Assign:
                            return null;
                        case Operator.AssignAdd:
                            return pCode.WJoin;
                    }
                    break;
            }

            // An unsupported compound operator is a compile error; null means a plain store.
            throw new CompilerException("Invalid operator: " + parser.GetOperator(op) + symbolTable.GetClassTag(operand));
        }

        /// <summary>
        /// Emits a prefix operator on a built-in value in register 0 and returns the result class:
        /// ! only on Bool, - and ~ on the integer classes, and only - on Long's Q forms, Float and
        /// Double. Byte and Short results are reported as Int, and other pairs, such as ~ on a
        /// Double, set "Invalid operator".
        /// </summary>
        private LiquidClass translateUnaryOperator(LiquidClass operand, Operator op)
        {
            switch (operand)
            {
                case LiquidClass.Bool:
                    if (op == Operator.LogicalNot)
                    {
                        codeBuckets.SubExpr.Emit(pCode.LNot);           // #0! = ptr[#stack[register 0]].val.i == 0 ? 1 : 0
                        return LiquidClass.Bool;
                    }
                    break;
                case LiquidClass.Int:
                case LiquidClass.Short:
                case LiquidClass.Byte:
                    switch (op)
                    {
                        case Operator.Subtract:
                            codeBuckets.SubExpr.Emit(pCode.NegA0);      // #0 = - #0
                            return LiquidClass.Int;
                        case Operator.BinaryNot:
                            codeBuckets.SubExpr.Emit(pCode.NotA0);      // #0 = ~ #0 
                            return LiquidClass.Int;
                    }
                    break;
                case LiquidClass.Long:
                    switch (op)
                    {
                        case Operator.Subtract:
                            codeBuckets.SubExpr.Emit(pCode.QNegC0);            // #0q = - #0q
                            return LiquidClass.Long;
                        case Operator.BinaryNot:
                            codeBuckets.SubExpr.Emit(pCode.QNotC0);            // #0q = ~ #0q 
                            return LiquidClass.Long;
                    }
                    break;
                case LiquidClass.Float:
                    switch (op)
                    {
                        case Operator.Subtract:
                            codeBuckets.SubExpr.Emit(pCode.DNegD0);            // #0D = - #0D
                            return LiquidClass.Float;
                    }
                    break;
                case LiquidClass.Double:
                    switch (op)
                    {
                        case Operator.Subtract:
                            codeBuckets.SubExpr.Emit(pCode.DNegD0);             // #0D = - #0D
                            return LiquidClass.Double;
                    }
                    break;
            }

            returnError = true;
            returnErrorMessage = "Invalid operator: " + parser.GetOperator(op) + symbolTable.GetClassTag(operand);
            return LiquidClass.None;
        }

        private LiquidClass translateBinaryOperator(LiquidClass leftOperand, LiquidClass rightOperand, Operator op)
        {
            // For two built-in classes, Byte and Short are first widened to Int, so Byte + Short
            // compiles as Int + Int and yields Int. Each left class then accepts only its own
            // class on the right, except that Float and Double mix with each other and String and
            // Path mix with each other; Int + Long, for example, has no entry and ends in "Invalid
            // operator".
            if (symbolTable.IsBuiltInType(leftOperand) == true &&
                symbolTable.IsBuiltInType(rightOperand) == true)
            {
                if (leftOperand == LiquidClass.Byte || leftOperand == LiquidClass.Short)
                {
                    leftOperand = LiquidClass.Int;
                }

                if (rightOperand == LiquidClass.Byte || rightOperand == LiquidClass.Short)
                {
                    rightOperand = LiquidClass.Int;
                }

                switch (leftOperand)
                {
                    // Bool supports only ==, !=, && and ||.
                    case LiquidClass.Bool:
                        if (rightOperand == LiquidClass.Bool)
                        {
                            switch (op)
                            {
                                case Operator.Equal:
                                    codeBuckets.SubExpr.Emit(pCode.Equal);              // #0 = #1 == #0
                                    return LiquidClass.Bool;
                                case Operator.NotEqual:
                                    codeBuckets.SubExpr.Emit(pCode.NotEqual);           // #0 = #1 != #0
                                    return LiquidClass.Bool;
                                case Operator.LogicalAnd:
                                    codeBuckets.SubExpr.Emit(pCode.LAnd);               // #0 = #1 && #0
                                    return LiquidClass.Bool;
                                case Operator.LogicalOr:
                                    codeBuckets.SubExpr.Emit(pCode.LOr);                // #0 = #1 || #0
                                    return LiquidClass.Bool;
                            }
                        }
                        break;
                    case LiquidClass.Int:
                        if (rightOperand == LiquidClass.Int)
                        {
                            switch (op)
                            {
                                case Operator.Power:
                                    codeBuckets.SubExpr.Emit(pCode.Power);              // #0 = #1 ** #0
                                    return LiquidClass.Int;
                                case Operator.Multiply:
                                    codeBuckets.SubExpr.Emit(pCode.Mult);               // #0 = #1 * #0
                                    return LiquidClass.Int;
                                case Operator.Divide:
                                    codeBuckets.SubExpr.Emit(pCode.Div);                // #0 = #1 / #0
                                    return LiquidClass.Int;
                                case Operator.Modulus:
                                    codeBuckets.SubExpr.Emit(pCode.Mod);                // #0 = #1 % #0
                                    return LiquidClass.Int;
                                case Operator.Add:
                                    codeBuckets.SubExpr.Emit(pCode.Add);                // #0 = #1 + #0
                                    return LiquidClass.Int;
                                case Operator.Subtract:
                                    codeBuckets.SubExpr.Emit(pCode.Sub);                // #0 = #1 - #0
                                    return LiquidClass.Int;
                                case Operator.ShiftLeft:
                                    codeBuckets.SubExpr.Emit(pCode.Shl);                // #0 = #1 << #0 
                                    return LiquidClass.Int;
                                case Operator.ShiftRight:
                                    codeBuckets.SubExpr.Emit(pCode.Shr);                // #0 = #1 >> #0 
                                    return LiquidClass.Int;
                                case Operator.BinaryAnd:
                                    codeBuckets.SubExpr.Emit(pCode.And);                // #0 = #1 & #0 
                                    return LiquidClass.Int;
                                case Operator.BinaryOr:
                                    codeBuckets.SubExpr.Emit(pCode.Or);                 // #0 = #1 | #0 
                                    return LiquidClass.Int;
                                case Operator.BinaryXor:
                                    codeBuckets.SubExpr.Emit(pCode.Xor);                // #0 = #1 ^ #0 
                                    return LiquidClass.Int;
                                case Operator.Less:
                                    codeBuckets.SubExpr.Emit(pCode.Less);               // #0 = #1 < #0
                                    return LiquidClass.Bool;
                                case Operator.LessEqual:
                                    codeBuckets.SubExpr.Emit(pCode.LessEqual);          // #0 = #1 <= #0
                                    return LiquidClass.Bool;
                                case Operator.Greater:
                                    codeBuckets.SubExpr.Emit(pCode.Greater);            // #0 = #1 > #0
                                    return LiquidClass.Bool;
                                case Operator.GreaterEqual:
                                    codeBuckets.SubExpr.Emit(pCode.GreaterEqual);       // #0 = #1 >= #0
                                    return LiquidClass.Bool;
                                case Operator.Equal:
                                    codeBuckets.SubExpr.Emit(pCode.Equal);              // #0 = #1 == #0
                                    return LiquidClass.Bool;
                                case Operator.NotEqual:
                                    codeBuckets.SubExpr.Emit(pCode.NotEqual);           // #0 = #1 != #0
                                    return LiquidClass.Bool;
                            }
                        }
                        break;
                    case LiquidClass.Long:
                        if (rightOperand == LiquidClass.Long)
                        {
                            switch (op)
                            {
                                case Operator.Power:
                                    codeBuckets.SubExpr.Emit(pCode.QPower);             // #0q = #1q ** #0q
                                    return LiquidClass.Long;
                                case Operator.Multiply:
                                    codeBuckets.SubExpr.Emit(pCode.QMult);              // #0q = #1q * #0q
                                    return LiquidClass.Long;
                                case Operator.Divide:
                                    codeBuckets.SubExpr.Emit(pCode.QDiv);              // #0q = #1q / #0q
                                    return LiquidClass.Long;
                                case Operator.Modulus:
                                    codeBuckets.SubExpr.Emit(pCode.QMod);               // #0q = #1q % #0q
                                    return LiquidClass.Long;
                                case Operator.Add:
                                    codeBuckets.SubExpr.Emit(pCode.QAdd);               // #0q = #1q + #0q
                                    return LiquidClass.Long;
                                case Operator.Subtract:
                                    codeBuckets.SubExpr.Emit(pCode.QSub);               // #0q = #1q - #0q
                                    return LiquidClass.Long;
                                case Operator.ShiftLeft:
                                    codeBuckets.SubExpr.Emit(pCode.QShl);               // #0q = #1q << #0q 
                                    return LiquidClass.Long;
                                case Operator.ShiftRight:
                                    codeBuckets.SubExpr.Emit(pCode.QShr);               // #0q = #1q >> #0q 
                                    return LiquidClass.Long;
                                case Operator.BinaryAnd:
                                    codeBuckets.SubExpr.Emit(pCode.QAnd);               // #0q = #1q & #0q 
                                    return LiquidClass.Long;
                                case Operator.BinaryOr:
                                    codeBuckets.SubExpr.Emit(pCode.QOr);                // #0q = #1q | #0q 
                                    return LiquidClass.Long;
                                case Operator.BinaryXor:
                                    codeBuckets.SubExpr.Emit(pCode.QXor);               // #0q = #1q ^ #0q 
                                    return LiquidClass.Long;
                                case Operator.Less:
                                    codeBuckets.SubExpr.Emit(pCode.QLess);              // #0q = #1 < #0
                                    return LiquidClass.Bool;
                                case Operator.LessEqual:
                                    codeBuckets.SubExpr.Emit(pCode.QLessEqual);         // #0q = #1q <= #0q
                                    return LiquidClass.Bool;
                                case Operator.Greater:
                                    codeBuckets.SubExpr.Emit(pCode.QGreater);           // #0q = #1 > #0
                                    return LiquidClass.Bool;
                                case Operator.GreaterEqual:
                                    codeBuckets.SubExpr.Emit(pCode.QGreaterEqual);      // #0q = #1q >= #0q
                                    return LiquidClass.Bool;
                                case Operator.Equal:
                                    codeBuckets.SubExpr.Emit(pCode.QEqual);             // #0q = #1q == #0q
                                    return LiquidClass.Bool;
                                case Operator.NotEqual:
                                    codeBuckets.SubExpr.Emit(pCode.QNotEqual);          // #0q = #1q != #0q
                                    return LiquidClass.Bool;
                            }
                        }
                        break;
                    // A Float and Double mix takes its result class from the left operand: Float +
                    // Double is Float, Double + Float is Double, and both use the D instructions.
                    case LiquidClass.Float:
                        if (rightOperand == LiquidClass.Float || rightOperand == LiquidClass.Double)
                        {
                            switch (op)
                            {
                                case Operator.Power:
                                    codeBuckets.SubExpr.Emit(pCode.DPower);             // #0D = #1D ** #0D
                                    return LiquidClass.Float;
                                case Operator.Multiply:
                                    codeBuckets.SubExpr.Emit(pCode.DMult);              // #0D = #1D * #0D
                                    return LiquidClass.Float;
                                case Operator.Divide:
                                    codeBuckets.SubExpr.Emit(pCode.DDiv);               // #0D = #1D / #0D
                                    return LiquidClass.Float;
                                case Operator.Modulus:
                                    codeBuckets.SubExpr.Emit(pCode.DMod);               // #0D = #1D % #0D
                                    return LiquidClass.Float;
                                case Operator.Add:
                                    codeBuckets.SubExpr.Emit(pCode.DAdd);               // #0D = #1D + #0D
                                    return LiquidClass.Float;
                                case Operator.Subtract:
                                    codeBuckets.SubExpr.Emit(pCode.DSub);               // #0D = #1D - #0D
                                    return LiquidClass.Float;
                                
                                case Operator.Less:
                                    codeBuckets.SubExpr.Emit(pCode.DLess);              // #0=1 = #1D < #0D
                                    return LiquidClass.Bool;
                                case Operator.LessEqual:
                                    codeBuckets.SubExpr.Emit(pCode.DLessEqual);         // #0=1 = #1D <= #0D
                                    return LiquidClass.Bool;
                                case Operator.Greater:
                                    codeBuckets.SubExpr.Emit(pCode.DGreater);           // #0=1 = #1D > #0D
                                    return LiquidClass.Bool;
                                case Operator.GreaterEqual:
                                    codeBuckets.SubExpr.Emit(pCode.DGreaterEqual);      // #0=1 = #1D >= #0D
                                    return LiquidClass.Bool;
                                case Operator.Equal:
                                    codeBuckets.SubExpr.Emit(pCode.DEqual);             // #0=1 = #1D == #OD
                                    return LiquidClass.Bool;
                                case Operator.NotEqual:
                                    codeBuckets.SubExpr.Emit(pCode.DNotEqual);          // #0=1 = #1D != #0D
                                    return LiquidClass.Bool;
                            }
                        }
                        break;
                    case LiquidClass.Double:
                        if (rightOperand == LiquidClass.Float || rightOperand == LiquidClass.Double)
                        {
                            switch (op)
                            {
                                case Operator.Power:
                                    codeBuckets.SubExpr.Emit(pCode.DPower);             // #0D = #1D ** #0D
                                    return LiquidClass.Double;
                                case Operator.Multiply:
                                    codeBuckets.SubExpr.Emit(pCode.DMult);              // #0D = #1D * #0D
                                    return LiquidClass.Double;
                                case Operator.Divide:
                                    codeBuckets.SubExpr.Emit(pCode.DDiv);               // #0D = #1D / #0D
                                    return LiquidClass.Double;
                                case Operator.Modulus:
                                    codeBuckets.SubExpr.Emit(pCode.DMod);               // #0D = #1D % #0D
                                    return LiquidClass.Double;
                                case Operator.Add:
                                    codeBuckets.SubExpr.Emit(pCode.DAdd);               // #0D = #1D + #0D
                                    return LiquidClass.Double;
                                case Operator.Subtract:
                                    codeBuckets.SubExpr.Emit(pCode.DSub);               // #0D = #1D - #0D
                                    return LiquidClass.Double;

                                case Operator.Less:
                                    codeBuckets.SubExpr.Emit(pCode.DLess);              // #0=1 = #1D < #0D
                                    return LiquidClass.Bool;
                                case Operator.LessEqual:
                                    codeBuckets.SubExpr.Emit(pCode.DLessEqual);         // #0=1 = #1D <= #0D
                                    return LiquidClass.Bool;
                                case Operator.Greater:
                                    codeBuckets.SubExpr.Emit(pCode.DGreater);           // #0=1 = #1D > #0D
                                    return LiquidClass.Bool;
                                case Operator.GreaterEqual:
                                    codeBuckets.SubExpr.Emit(pCode.DGreaterEqual);      // #0=1 = #1D >= #0D
                                    return LiquidClass.Bool;
                                case Operator.Equal:
                                    codeBuckets.SubExpr.Emit(pCode.DEqual);             // #0=1 = #1D == #OD
                                    return LiquidClass.Bool;
                                case Operator.NotEqual:
                                    codeBuckets.SubExpr.Emit(pCode.DNotEqual);          // #0=1 = #1D != #0D
                                    return LiquidClass.Bool;
                            }
                        }
                        break;
                    // Strings support +, <, >, == and != but not <= or >=. The comparisons push
                    // register 0 first, then emit WFreeA1 after the comparison and again after
                    // PopA1.
                    case LiquidClass.String:
                        if (rightOperand == LiquidClass.String || rightOperand == LiquidClass.Path)
                        {
                            switch (op)
                            {
                                case Operator.Add:
                                    codeBuckets.SubExpr.Emit(pCode.WJoin);                  // #0 = #1 + #0
                                    codeBuckets.SubExpr.Emit(pCode.WFreeA1);
                                    return LiquidClass.String;
                                case Operator.Less:
                                    codeBuckets.SubExpr.Emit(pCode.PushA0);
                                    codeBuckets.SubExpr.Emit(pCode.WLess);
                                    codeBuckets.SubExpr.Emit(pCode.WFreeA1);
                                    codeBuckets.SubExpr.Emit(pCode.PopA1);
                                    codeBuckets.SubExpr.Emit(pCode.WFreeA1);
                                    return LiquidClass.Bool;
                                case Operator.Greater:
                                    codeBuckets.SubExpr.Emit(pCode.PushA0);
                                    codeBuckets.SubExpr.Emit(pCode.WGreater);
                                    codeBuckets.SubExpr.Emit(pCode.WFreeA1);
                                    codeBuckets.SubExpr.Emit(pCode.PopA1);
                                    codeBuckets.SubExpr.Emit(pCode.WFreeA1);
                                    return LiquidClass.Bool;
                                case Operator.Equal:
                                    codeBuckets.SubExpr.Emit(pCode.PushA0);
                                    codeBuckets.SubExpr.Emit(pCode.WEqual);
                                    codeBuckets.SubExpr.Emit(pCode.WFreeA1);
                                    codeBuckets.SubExpr.Emit(pCode.PopA1);
                                    codeBuckets.SubExpr.Emit(pCode.WFreeA1);
                                    return LiquidClass.Bool;
                                case Operator.NotEqual:
                                    codeBuckets.SubExpr.Emit(pCode.PushA0);
                                    codeBuckets.SubExpr.Emit(pCode.WNotEqual);
                                    codeBuckets.SubExpr.Emit(pCode.WFreeA1);
                                    codeBuckets.SubExpr.Emit(pCode.PopA1);
                                    codeBuckets.SubExpr.Emit(pCode.WFreeA1);
                                    return LiquidClass.Bool;
                            }
                        }
                        break;
                    case LiquidClass.Path:
                        if (rightOperand == LiquidClass.String || rightOperand == LiquidClass.Path)
                        {
                            switch (op)
                            {
                                // + on a Path returns String, even for Path + Path.
                                case Operator.Add:
                                    codeBuckets.SubExpr.Emit(pCode.WJoin);                  // #0 = #1 + #0
                                    codeBuckets.SubExpr.Emit(pCode.WFreeA1);
                                    return LiquidClass.String;
                                case Operator.Less:
                                    codeBuckets.SubExpr.Emit(pCode.PushA0);
                                    codeBuckets.SubExpr.Emit(pCode.WLess);
                                    codeBuckets.SubExpr.Emit(pCode.WFreeA1);
                                    codeBuckets.SubExpr.Emit(pCode.PopA1);
                                    codeBuckets.SubExpr.Emit(pCode.WFreeA1);
                                    return LiquidClass.Bool;
                                case Operator.Greater:
                                    codeBuckets.SubExpr.Emit(pCode.PushA0);
                                    codeBuckets.SubExpr.Emit(pCode.WGreater);
                                    codeBuckets.SubExpr.Emit(pCode.WFreeA1);
                                    codeBuckets.SubExpr.Emit(pCode.PopA1);
                                    codeBuckets.SubExpr.Emit(pCode.WFreeA1);
                                    return LiquidClass.Bool;
                                case Operator.Equal:
                                    codeBuckets.SubExpr.Emit(pCode.PushA0);
                                    codeBuckets.SubExpr.Emit(pCode.WEqual);
                                    codeBuckets.SubExpr.Emit(pCode.WFreeA1);
                                    codeBuckets.SubExpr.Emit(pCode.PopA1);
                                    codeBuckets.SubExpr.Emit(pCode.WFreeA1);
                                    return LiquidClass.Bool;
                                case Operator.NotEqual:
                                    codeBuckets.SubExpr.Emit(pCode.PushA0);
                                    codeBuckets.SubExpr.Emit(pCode.WNotEqual);
                                    codeBuckets.SubExpr.Emit(pCode.WFreeA1);
                                    codeBuckets.SubExpr.Emit(pCode.PopA1);
                                    codeBuckets.SubExpr.Emit(pCode.WFreeA1);
                                    return LiquidClass.Bool;
                            }
                        }
                        break;
                    // Color supports *, + and -, reported as Int, and == and != as plain Equal and
                    // NotEqual.
                    case LiquidClass.Color:
                        if (rightOperand == LiquidClass.Color)
                        {
                            switch (op)
                            {
                                case Operator.Multiply:
                                    codeBuckets.SubExpr.Emit(pCode.CMult);              // #0 = #1c * #0c
                                    return LiquidClass.Int;
                                case Operator.Add:
                                    codeBuckets.SubExpr.Emit(pCode.CAdd);               // #0 = #1c + #0c
                                    return LiquidClass.Int;
                                case Operator.Subtract:
                                    codeBuckets.SubExpr.Emit(pCode.CSub);               // #0 = #1c - #0c
                                    return LiquidClass.Int;
                                case Operator.Equal:
                                    codeBuckets.SubExpr.Emit(pCode.Equal);              // #0 = #1 == #0
                                    return LiquidClass.Bool;
                                case Operator.NotEqual:
                                    codeBuckets.SubExpr.Emit(pCode.NotEqual);           // #0 = #1 != #0
                                    return LiquidClass.Bool;
                            }

                        }
                        break;
                }                
            }
            else if (symbolTable.IsBuiltInType(leftOperand) == false)
            {
                if (rightOperand == LiquidClass.Null)
                {
                    switch (op)
                    {
                        case Operator.Is:
                            codeBuckets.SubExpr.Emit(pCode.PushA0);
                            codeBuckets.SubExpr.Emit(pCode.Equal);
                            codeBuckets.SubExpr.Emit(pCode.PopA1);
                            codeBuckets.SubExpr.Emit(pCode.FreeA1);
                            return LiquidClass.Bool;
                        case Operator.IsNot:
                            codeBuckets.SubExpr.Emit(pCode.PushA0);
                            codeBuckets.SubExpr.Emit(pCode.NotEqual);
                            codeBuckets.SubExpr.Emit(pCode.PopA1);
                            codeBuckets.SubExpr.Emit(pCode.FreeA1);
                            return LiquidClass.Bool;
                    }
                }
                else if (symbolTable.IsBuiltInType(rightOperand) == false)
                {
                    switch (op)
                    {
                        case Operator.Equal:
                            codeBuckets.SubExpr.Emit(pCode.PushA0);
                            codeBuckets.SubExpr.Emit(pCode.Equal);
                            codeBuckets.SubExpr.Emit(pCode.FreeA1);
                            codeBuckets.SubExpr.Emit(pCode.PopA1);
                            codeBuckets.SubExpr.Emit(pCode.FreeA1);
                            return LiquidClass.Bool;
                        case Operator.NotEqual:
                            codeBuckets.SubExpr.Emit(pCode.PushA0);
                            codeBuckets.SubExpr.Emit(pCode.NotEqual);
                            codeBuckets.SubExpr.Emit(pCode.FreeA1);
                            codeBuckets.SubExpr.Emit(pCode.PopA1);
                            codeBuckets.SubExpr.Emit(pCode.FreeA1);
                            return LiquidClass.Bool;
                    }
                }
            }

            // The message names both class tags with the operator between them.
            returnError = true;
            returnErrorMessage = "Invalid operator: " + symbolTable.GetClassTag(leftOperand) +
                " " + parser.GetOperator(op) + " " + symbolTable.GetClassTag(rightOperand);
            return LiquidClass.None;
        }

        private LiquidClass calculateUnaryOperator(LiquidClass operand, Operator op)
        {
            LiquidClass results = LiquidClass.None;

            // The operand is popped into register 0 for the instruction and pushed again under the
            // operand's class; a non-built-in operand throws NotImplementedException.
            codeBuckets.SubExpr.PopRegister0(operand);

            if (symbolTable.IsBuiltInType(operand))
            {
                results = translateUnaryOperator(operand, op);
            }
            else
            {
                throw new NotImplementedException();
            }

            codeBuckets.SubExpr.PushRegister0(operand);

            return results;
        }

        /// <summary>
        /// is and isnot are not counted here; for objects they go through translateBinaryOperator
        /// instead.
        /// </summary>
        private bool isComparisonOperator(Operator op)
        {
            if (op == Operator.Less || op == Operator.Greater ||
                        op == Operator.LessEqual || op == Operator.GreaterEqual ||
                        op == Operator.Equal || op == Operator.NotEqual)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Pops the right operand into register 1 and the left into register 0, in that order
        /// because the right was pushed last, then emits the operator and pushes the result class.
        /// Built-in pairs and is or isnot on objects use translateBinaryOperator; any other pairing
        /// looks for an operator function on the left operand's class.
        /// </summary>
        private LiquidClass calculateBinaryOperator(LiquidClass leftOperand, LiquidClass rightOperand, Operator operation)
        {
            LiquidClass results = LiquidClass.None;

            codeBuckets.SubExpr.PopRegister1(rightOperand);
            codeBuckets.SubExpr.PopRegister0(leftOperand);

            if (symbolTable.IsBuiltInType(leftOperand) && symbolTable.IsBuiltInType(rightOperand) ||
                ((operation == Operator.Is || operation == Operator.IsNot) &&
                symbolTable.IsBuiltInType(leftOperand) == false && (rightOperand == LiquidClass.Null
                    || symbolTable.IsBuiltInType(rightOperand) == false)))
            {
                results = translateBinaryOperator(leftOperand, rightOperand, operation);
            }
            else
            {
                // The function is named Compare for <, <=, >, >=, == and !=, and Operator followed
                // by the operator text from GetOperator otherwise; it is matched with a signature
                // of both class tags, as in (A,B).
                string methodName = isComparisonOperator(operation) == true ? "Compare" : "Operator" + parser.GetOperator(operation);

                string leftClassTag = symbolTable.GetClassTag(leftOperand);
                string signature = "(" + leftClassTag + "," + symbolTable.GetClassTag(rightOperand) + ")";
                Function function = symbolTable.MatchFunction(leftClassTag, methodName, signature);
                if (function == null)
                {
                    // Without such a function, == and != between classes related by inheritance in
                    // either direction are compiled with Equal or NotEqual, and the result is
                    // pushed and returned at once; unrelated classes or other operators give
                    // "Invalid operator".
                    if (symbolTable.IsClassA(leftOperand, rightOperand) || symbolTable.IsClassA(rightOperand, leftOperand))
                    {
                        if (operation == Operator.Equal || operation == Operator.NotEqual)
                        {
                            codeBuckets.SubExpr.Emit(pCode.PushA0);
                            codeBuckets.SubExpr.Emit(operation == Operator.Equal ? pCode.Equal : pCode.NotEqual);
                            codeBuckets.SubExpr.Emit(pCode.FreeA1);
                            codeBuckets.SubExpr.Emit(pCode.PopA1);
                            codeBuckets.SubExpr.Emit(pCode.FreeA1);
                            results = LiquidClass.Bool;
                            codeBuckets.SubExpr.PushRegister0(results);
                            return results;
                        }
                    }

                    returnError = true;
                    returnErrorMessage = "Invalid operator: " + leftClassTag + " " + parser.GetOperator(operation) + " " + symbolTable.GetClassTag(rightOperand);
                    return LiquidClass.None;
                }
                string[] parameters = function.Parameters.Trim(new char[] { ' ', '(', ')', '[', ']' }).Split(new char[] { ',' },
                    StringSplitOptions.RemoveEmptyEntries);

                LiquidClass parameterClass;
                LiquidClass liquidSubclass;

                // The left operand is converted losslessly to the first parameter class and
                // pushed. The move then copies the right operand from register 1 into register 0,
                // choosing the double, long or integer form by its class, because the cast code
                // acts on register 0.
                symbolTable.FindClass(parameters[0], out parameterClass, out liquidSubclass);
                leftOperand = losslessCast(leftOperand, parameterClass);

                if (returnError == true)
                {
                    return LiquidClass.None;
                }

                codeBuckets.SubExpr.Append(codeBuckets.Cast);
                codeBuckets.SubExpr.PushRegister0(leftOperand);

                switch (rightOperand)
                {
                    case LiquidClass.Float:
                    case LiquidClass.Double:
                        codeBuckets.SubExpr.Emit(pCode.MoveD0D1);
                        break;
                    case LiquidClass.Long:
                        codeBuckets.SubExpr.Emit(pCode.MoveC0C1);
                        break;
                    default:
                        codeBuckets.SubExpr.Emit(pCode.MoveA0A1);
                        break;
                }

                // The right operand is converted to the second parameter class and pushed, so both
                // converted operands sit on the stack when XChg and the call are emitted.
                symbolTable.FindClass(parameters[1], out parameterClass, out liquidSubclass);
                rightOperand = losslessCast(rightOperand, parameterClass);

                if (returnError == true)
                {
                    return LiquidClass.None;
                }

                codeBuckets.SubExpr.Append(codeBuckets.Cast);
                codeBuckets.SubExpr.PushRegister0(rightOperand);

                codeBuckets.SubExpr.Emit(pCode.XChg);
                invokeFunction(codeBuckets.SubExpr, function);

                if (returnError == true)
                {
                    return LiquidClass.None;
                }

                // Both pushed operand slots are popped and freed after the call, leaving the
                // function's result in register 0.
                codeBuckets.SubExpr.PopAndFreeRegister1(leftOperand);
                codeBuckets.SubExpr.PopAndFreeRegister1(rightOperand);

                if (isComparisonOperator(operation))
                {
                    codeBuckets.SubExpr.Emit(pCode.ConstA1, 0);
                    throw new NotImplementedException();
                }

                // The result class is the function's declared return class, pushed below like any
                // other result.
                results = function.ReturnLiquidType.Class;
            }

            codeBuckets.SubExpr.PushRegister0(results);

            return results;
        }
        
        // IT IS EXPECTED THAT RESULTS ARE WRITTEN TO #0

        private LiquidClass losslessCast(LiquidClass results, LiquidClass hint)
        {
            // Writes a widening conversion of register 0 into the Cast bucket and returns the new
            // class; callers append Cast themselves. An object of a class derived from hint keeps
            // its own class. Allowed steps are Byte to Short, Byte and Short to Int, any integer
            // to Long, any integer or Long to Float or Double, and Float to Double; narrowing, or
            // anything to String, fails with "Can't cast".
            codeBuckets.Cast.Clear();

            // Cast is cleared first, so when no conversion is needed the caller's Append adds
            // nothing.
            if (hint == LiquidClass.None || results == hint)
            {
                return results;
            }

            if (symbolTable.IsBuiltInType(results) == false)
            {
                if (symbolTable.IsClassA(results, hint))
                {
                    return results;
                }
            }
           
            switch (hint)
            {
                case LiquidClass.Short:
                    switch (results)
                    {
                        case LiquidClass.Byte:
                            // Byte to Short, and Byte or Short to Int, emit no instruction; only
                            // the reported class changes.
                            return LiquidClass.Short;      // #0s = #0b
                    }
                    break;
                case LiquidClass.Int:
                    switch (results)
                    {
                        case LiquidClass.Byte:
                        case LiquidClass.Short:
                            return LiquidClass.Int;     // #0i = #0s/b
                    }
                    break;
                case LiquidClass.Long:
                    switch (results)
                    {
                        case LiquidClass.Byte:
                        case LiquidClass.Short:
                        case LiquidClass.Int:
                            codeBuckets.Cast.Emit(pCode.MoveC0A0);     // #0q = #o.i
                            return LiquidClass.Long;
                    }
                    break;
                case LiquidClass.Float:
                    switch (results)
                    {
                        case LiquidClass.Byte:
                        case LiquidClass.Short:
                        case LiquidClass.Int:
                            codeBuckets.Cast.Emit(pCode.MoveD0A0);      // #0D = #0.i
                            return LiquidClass.Float;
                        case LiquidClass.Long:
                            codeBuckets.Cast.Emit(pCode.MoveD0C0);      // #0D = #0q
                            return LiquidClass.Float;
                    }
                    break;
                case LiquidClass.Double:
                    switch (results)
                    {
                        case LiquidClass.Byte:
                        case LiquidClass.Short:
                        case LiquidClass.Int:
                            codeBuckets.Cast.Emit(pCode.MoveD0A0);      // #0D = #0.i
                            return LiquidClass.Double;
                        case LiquidClass.Long:
                            codeBuckets.Cast.Emit(pCode.MoveD0C0);      // #0D = #0q
                            return LiquidClass.Double;
                        case LiquidClass.Float:
                            return LiquidClass.Double;
                    }
                    break;
            }

            string className = symbolTable.GetClassTag(results);
            returnError = true;
            returnErrorMessage = "Can't cast " + className + " to " + symbolTable.GetClassTag(hint);

            return LiquidClass.None;
        }

        /// <summary>
        /// Like losslessCast but also allows narrowing and text conversions, written into Cast:
        /// numbers and text to Bool, Byte, Short, Int, Long, Float and Double; Bool and Color to
        /// integers; every built-in class to String; String to Path and Color; and Int to Color. An
        /// object converts to Bool by testing it. Any other pair falls back to a Cast method on the
        /// source class whose return type is hint.
        /// </summary>
        private LiquidClass explicitCast(LiquidClass results, LiquidClass hint)
        {
            codeBuckets.Cast.Clear();

            if (hint == LiquidClass.None || results == hint)
            {
                return results;
            }

            if (symbolTable.IsBuiltInType(results) == false)
            {
                if (symbolTable.IsClassA(results, hint))
                {
                    return results;
                }
            }

            switch (hint)
            {
                case LiquidClass.Bool:
                    switch (results)
                    {
                        case LiquidClass.Byte:
                        case LiquidClass.Short:
                        case LiquidClass.Int:
                            codeBuckets.Cast.Emit(pCode.Boolean);           // #0b = #0.i != 0
                            return LiquidClass.Bool;
                        case LiquidClass.Long:
                            codeBuckets.Cast.Emit(pCode.MoveA0C0);          // #0 = (int)#0q
                            codeBuckets.Cast.Emit(pCode.Boolean);           // #0 = #0 != 0
                            return LiquidClass.Bool;
                        case LiquidClass.Float:
                        case LiquidClass.Double:
                            codeBuckets.Cast.Emit(pCode.MoveA0D0);          // #0 = (int)#0D
                            codeBuckets.Cast.Emit(pCode.Boolean);           // #0 = #0 != 0
                            return LiquidClass.Bool;
                        case LiquidClass.String:
                        case LiquidClass.Path:
                            codeBuckets.Cast.Emit(pCode.DValBoolean);       // #0 = bool from wstr_trim_dval(#0)
                            return LiquidClass.Bool;
                        default:
                            // Objects become Bool by pushing the reference, applying Boolean, and
                            // popping and freeing the pushed copy through register 1.
                            if (symbolTable.IsBuiltInType(results) == false)
                            {
                                codeBuckets.Cast.Emit(pCode.PushA0);
                                codeBuckets.Cast.Emit(pCode.Boolean);
                                codeBuckets.Cast.Emit(pCode.PopA1);
                                codeBuckets.Cast.Emit(pCode.FreeA1);
                                return LiquidClass.Bool;
                            }
                            break;
                    }
                    break;
                case LiquidClass.Byte:
                    switch (results)
                    {
                        case LiquidClass.Bool:
                            return LiquidClass.Byte;
                        case LiquidClass.Short:
                        case LiquidClass.Int:
                            // Narrowing to Byte first brings a Long or floating value into the
                            // integer register and then truncates with Byte; text goes through
                            // DVal and MoveA0D0 before the same truncation.
                            codeBuckets.Cast.Emit(pCode.Byte);             // #0s = *(char *)#o with sign
                            return LiquidClass.Byte;
                        case LiquidClass.Long:
                            codeBuckets.Cast.Emit(pCode.MoveA0C0);          // #0 = (int)#0q
                            codeBuckets.Cast.Emit(pCode.Byte);             // #0s = *(char *)#o with sign
                            return LiquidClass.Byte;
                        case LiquidClass.Float:
                        case LiquidClass.Double:
                            codeBuckets.Cast.Emit(pCode.MoveA0D0);          // #0 = (int)#0D
                            codeBuckets.Cast.Emit(pCode.Byte);             // #0s = *(char *)#o with sign
                            return LiquidClass.Byte;
                        case LiquidClass.String:
                        case LiquidClass.Path:
                            codeBuckets.Cast.Emit(pCode.DVal);             // #0 = from wstr_trim_dval(#0)
                            codeBuckets.Cast.Emit(pCode.MoveA0D0);          // #0 = (int)#0D
                            codeBuckets.Cast.Emit(pCode.Byte);             // #0s = *(char *)#o with sign
                            return LiquidClass.Byte;
                    }
                    break;
                case LiquidClass.Short:
                    switch (results)
                    {
                        case LiquidClass.Bool:
                        case LiquidClass.Byte:
                            return LiquidClass.Short;
                        case LiquidClass.Int:
                            // Short follows the same pattern as Byte: an integer move for Long or
                            // floating values first, DVal first for text, then the Short
                            // instruction.
                            codeBuckets.Cast.Emit(pCode.Short);             // #0s = *(short *)#o with sign
                            return LiquidClass.Short;
                        case LiquidClass.Long:
                            codeBuckets.Cast.Emit(pCode.MoveA0C0);          // #0 = (int)#0q
                            codeBuckets.Cast.Emit(pCode.Short);             // #0s = *(short *)#o with sign
                            return LiquidClass.Short;
                        case LiquidClass.Float:
                        case LiquidClass.Double:
                            codeBuckets.Cast.Emit(pCode.MoveA0D0);          // #0 = (int)#0D
                            codeBuckets.Cast.Emit(pCode.Short);             // #0s = *(short *)#o with sign
                            return LiquidClass.Short;
                        case LiquidClass.String:
                        case LiquidClass.Path:
                            codeBuckets.Cast.Emit(pCode.DVal);             // #0 = from wstr_trim_dval(#0)
                            codeBuckets.Cast.Emit(pCode.MoveA0D0);          // #0 = (int)#0D
                            codeBuckets.Cast.Emit(pCode.Short);             // #0s = *(short *)#o with sign
                            return LiquidClass.Short;
                    }
                    break;
                case LiquidClass.Int:
                    switch (results)
                    {
                        case LiquidClass.Bool:
                        case LiquidClass.Byte:                            
                        case LiquidClass.Short:
                            return LiquidClass.Int;
                        case LiquidClass.Long:
                            codeBuckets.Cast.Emit(pCode.MoveA0C0);          // #0 = (int)#0q
                            return LiquidClass.Int;
                        case LiquidClass.Float:                            
                        case LiquidClass.Double:
                            codeBuckets.Cast.Emit(pCode.MoveA0D0);          // #0 = (int)#0D
                            return LiquidClass.Int;
                        case LiquidClass.String:
                        case LiquidClass.Path:
                            codeBuckets.Cast.Emit(pCode.DVal);             // #0 = from wstr_trim_dval(#0)
                            codeBuckets.Cast.Emit(pCode.MoveA0D0);          // #0 = (int)#0D
                            return LiquidClass.Int;
                        case LiquidClass.Color:
                            return LiquidClass.Int;
                    }
                    break;
                case LiquidClass.Long:
                    switch (results)
                    {
                        case LiquidClass.Bool:
                        case LiquidClass.Byte:
                        case LiquidClass.Short:
                        case LiquidClass.Int:
                            codeBuckets.Cast.Emit(pCode.MoveC0A0);          // #0 = (int)#0q
                            return LiquidClass.Long;
                        case LiquidClass.Float:                            
                        case LiquidClass.Double:
                            codeBuckets.Cast.Emit(pCode.MoveC0D0);          // #0 = (int)#0D
                            return LiquidClass.Long;
                        case LiquidClass.String:
                        case LiquidClass.Path:
                            codeBuckets.Cast.Emit(pCode.DVal);             // #0 = from wstr_trim_dval(#0)
                            codeBuckets.Cast.Emit(pCode.MoveC0D0);          // #0 = (int)#0D
                            return LiquidClass.Long;
                    }
                    break;
                case LiquidClass.Float:
                    switch (results)
                    {
                        case LiquidClass.Bool:
                        case LiquidClass.Byte:
                        case LiquidClass.Short:
                        case LiquidClass.Int:
                            codeBuckets.Cast.Emit(pCode.MoveD0A0);      // #0D = (int)#0
                            return LiquidClass.Float;
                        case LiquidClass.Long:
                            codeBuckets.Cast.Emit(pCode.MoveD0C0);      // #0D = (int)#0q
                            return LiquidClass.Float;
                        case LiquidClass.Double:
                            // Double to Float and Float to Double emit nothing, since both classes
                            // use the D instructions throughout this file.
                            return LiquidClass.Float;
                        case LiquidClass.String:
                        case LiquidClass.Path:
                            codeBuckets.Cast.Emit(pCode.DVal);         // #0 = from wstr_trim_dval(#0)
                            return LiquidClass.Float;
                    }
                    break;
                case LiquidClass.Double:
                    switch (results)
                    {
                        case LiquidClass.Bool:
                        case LiquidClass.Byte:
                        case LiquidClass.Short:
                        case LiquidClass.Int:
                            codeBuckets.Cast.Emit(pCode.MoveD0A0);      // #0D = (int)#0
                            return LiquidClass.Double;
                        case LiquidClass.Long:
                            codeBuckets.Cast.Emit(pCode.MoveD0C0);      // #0D = (int)#0q
                            return LiquidClass.Double;
                        case LiquidClass.Float:
                            return LiquidClass.Double;
                        case LiquidClass.String:
                        case LiquidClass.Path:
                            codeBuckets.Cast.Emit(pCode.DVal);         // #0 = from wstr_trim_dval(#0)
                            return LiquidClass.Double;
                    }
                    break;
                case LiquidClass.String:
                    switch (results)
                    {
                        case LiquidClass.Bool:
                            codeBuckets.Cast.Emit(pCode.WStrBoolean);      // #0 = wstr_from_boolean(#0)
                            return LiquidClass.String;
                        case LiquidClass.Byte:
                        case LiquidClass.Short:
                        case LiquidClass.Int:
                            codeBuckets.Cast.Emit(pCode.WStrA0);           // #0 = wstr_from_integer(#0)
                            return LiquidClass.String;
                        case LiquidClass.Long:
                            codeBuckets.Cast.Emit(pCode.WStrC0);           // #0 = wstr_from_int64(#0q)
                            return LiquidClass.String;
                        case LiquidClass.Float:
                            codeBuckets.Cast.Emit(pCode.WStrD0Float);      // #0 = wstr_from_decimal(#0D)
                            return LiquidClass.String;
                        case LiquidClass.Double:
                            codeBuckets.Cast.Emit(pCode.WStrD0);           // #0 = wstr_from_decimal(#0D)
                            return LiquidClass.String;
                        case LiquidClass.Path:
                            return LiquidClass.String;
                        case LiquidClass.Color:
                            codeBuckets.Cast.Emit(pCode.WStrColor);        // #0 = wstr_from_color(#0)
                            return LiquidClass.String;
                    }
                    break;
                case LiquidClass.Path:
                    switch (results)
                    {
                        case LiquidClass.String:
                            return LiquidClass.Path;
                    }
                    break;
                case LiquidClass.Color:
                    switch (results)
                    {
                        case LiquidClass.Int:
                            return LiquidClass.Color;
                        case LiquidClass.String:
                            codeBuckets.Cast.Emit(pCode.DValColor);    // #0 = color from qq_hsn_color(#0)
                            return LiquidClass.Color;
                    }
                    break;
            }

            string className = symbolTable.GetClassTag(results);
            // The fallback asks the source class for a Cast method with no parameters that returns
            // hint; the value is pushed as its object, and the pushed copy is popped into register
            // 1 and freed after the call, leaving the converted value from invokeMethod in
            // register 0.
            Method method = symbolTable.GetMethod(className, "Cast", "()", new LiquidType(hint));
            if (method == null)
            {
                returnError = true;
                returnErrorMessage = "Can't cast " + className + " to " + symbolTable.GetClassTag(hint);
                return LiquidClass.None;
            }

            codeBuckets.Cast.Emit(pCode.PushA0);
            invokeMethod(codeBuckets.Cast, method);

            if (returnError == true)
            {
                return LiquidClass.None;
            }
            
            codeBuckets.Cast.Emit(pCode.PopA1);
            codeBuckets.Cast.Emit(pCode.FreeA1);

            // The method path reports hint itself as the resulting class, whatever class the
            // method's result actually has.
            return hint;
        }
    }
}
