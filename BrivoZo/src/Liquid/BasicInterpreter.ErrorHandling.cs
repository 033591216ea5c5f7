/*
 * Implements TRAP and RESUME, which share the error-state fields. errorHandler holds TRAP_OFF,
 * TRAP_RESUME_NEXT or a label's token position; inErrorHandler marks a running handler; resumeNext
 * is the position RESUME NEXT returns to. TRAP sets the handler, and RESUME leaves the handler
 * either at resumeNext or at a label. Both statements are refused inside a namespace, and a label
 * defined inside a namespace cannot be a target.
 */
using System.Collections.Generic;

namespace BrivoZo.Liquid
{
    public partial class BasicInterpreter : AppletKit
    {
        private void basicTrap()
        {
            // A TRAP inside a running handler resets the whole error state and turns trapping off
            // before raising BadTrap.
            if (inErrorHandler)
            {
                error = BasicError.None;
                errorLineNumber = 0;
                resumeNext = 0;
                errorHandler = TRAP_OFF;
                inErrorHandler = false;
                throw new BasicException(BasicError.BadTrap);
            }
            if (scanner.GetNamespace() != null)
            {
                throw new BasicException(BasicError.BadTrap);
            }
            if (currToken == Token.Resume)
            {
                GetNextToken();
                Match(Token.Next);
                // TRAP_RESUME_NEXT marks resume-next mode, distinct from TRAP_OFF and from any label
                // position.
                errorHandler = TRAP_RESUME_NEXT;
                GetNextToken();
                return;
            }
            if (currToken == Token.Off)
            {
                errorHandler = TRAP_OFF;
                GetNextToken();
                return;
            }
            Match(Token.Identifier);
            string labelName = scanner.Identifier.ToLower();
            Dictionary<string, int> labels = scanner.Labels;
            if (!labels.ContainsKey(labelName))
            {
                throw new BasicException(BasicError.CannotFindLabel);
            }
            // The label maps to an index into scanner.FatTokens, and that index is what
            // errorHandler stores.
            int marker = labels[labelName];
            if (scanner.FatTokens[marker].Namespace != null)
            {
                throw new BasicException(BasicError.BadTrap);
            }
            errorHandler = marker;
            GetNextToken();
        }

        private void basicResume()
        {
            // A RESUME outside a handler clears the error state and the trap before raising
            // ResumeWithoutTrap.
            if (!inErrorHandler)
            {
                error = BasicError.None;
                errorLineNumber = 0;
                errorHandler = TRAP_OFF;
                errorHandler = TRAP_OFF;
                inErrorHandler = false;
                throw new BasicException(BasicError.ResumeWithoutTrap);
            }
            if (scanner.GetNamespace() != null)
            {
                throw new BasicException(BasicError.BadTrap);
            }
            if (currToken == Token.Next)
            {
                scanner.Goto(resumeNext);
                // errorHandler is left unchanged here, so the same trap stays active after
                // resuming.
                inErrorHandler = false;
                GetNextToken();
                return;
            }
            Match(Token.Identifier);
            string labelName = scanner.Identifier.ToLower();
            Dictionary<string, int> labels = scanner.Labels;
            if (!labels.ContainsKey(labelName))
            {
                throw new BasicException(BasicError.CannotFindLabel);
            }
            int marker = labels[labelName];
            if (scanner.FatTokens[marker].Namespace != null)
            {
                throw new BasicException(BasicError.BadTrap);
            }
            scanner.Goto(marker);
            // No token is read after the jump. Instead currToken is set to EOL, as basicCall does
            // after scanner.Call, so the current statement ends here.
            currToken = Token.EOL;
            inErrorHandler = false;
        }
    }
}
