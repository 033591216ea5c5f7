using BrivoZo.Liquid;

namespace BrivoZo.Exec
{
    public partial class StandardLibrary
    {
        #region GLApp

        // A glapp's main loop polls Evolve (or WaitMessage, ShowModal) as an app's does: the
        // virtual machine calls the routine again while it leaves the process waiting. A message
        // handed on is the program's: the queue's reference (or Peek's copy) goes with it.
        private void bindGLApp()
        {
            var liquidClass = LiquidClass.GLApp;
            var none = LiquidClass.None;

            addMethod(liquidClass, "ClearMessageQueue", "()", none, none, call<GLApp>((o, c) => o.ClearMessageQueue()));
            addMethod(liquidClass, "DequeueMessage", "()", LiquidClass.Message, none, native(LiquidClass.Message, c => ((GLApp)c.This).DequeueMessage()?.ThisId ?? 0));
            addMethod(liquidClass, "Evolve", "()", none, none, call<GLApp>((o, c) => o.Evolve()));
            addMethod(liquidClass, "EvolveOnce", "()", none, none, call<GLApp>((o, c) => o.EvolveOnce()));
            addMethod(liquidClass, "IsMessageQueueEmpty", "()", LiquidClass.Bool, none, native(LiquidClass.Bool, c => ((GLApp)c.This).IsMessageQueueEmpty()));
            addMethod(liquidClass, "PeekMessage", "()", LiquidClass.Message, none, native(LiquidClass.Message, c => ((GLApp)c.This).PeekMessage()?.ThisId ?? 0));
            addMethod(liquidClass, "ShowModal", "(Window)", LiquidClass.Int, none, native(LiquidClass.Int, c => ((GLApp)c.This).ShowModal(c.Object(0) as Window)));
            addMethod(liquidClass, "ShowModeless", "(Window)", none, none, call<GLApp>((o, c) => o.ShowModeless(c.Object(0) as Window)));
            addMethod(liquidClass, "WaitMessage", "()", LiquidClass.Message, none, native(LiquidClass.Message, c => ((GLApp)c.This).WaitMessage()?.ThisId ?? 0));
        }

        #endregion
    }
}
