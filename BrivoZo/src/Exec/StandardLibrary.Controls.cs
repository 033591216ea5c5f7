/*
 * Registers the native members of the script runtime's GUI classes (Message, CommandLine, Control
 * and its kinds, Form, ImageView) by binding each script name and parameter signature to a lambda
 * over the matching C# object. Every bind method hands its lambdas to the generic addMethod
 * overloads. Those overloads cast the call's object to the C# type and wrap the lambda with
 * native(...) before passing it to the non-generic addMethod. Arguments are read by position from
 * the NativeCall (Int(0), String(1), Object(2)...), so each lambda's argument order must match its
 * signature string. A member registered with no return class yields no script value.
 */
using System;
using BrivoZo.Liquid;

namespace BrivoZo.Exec
{
    /// <summary>
    /// The GUI controls a program makes (new Button(...), form.AddButton(...)): each registers the
    /// members its C# class implements, under the names and signatures of the controls' inventory
    /// (StandardLibrary.ControlElements, which is out of the build). A control answers the mouse
    /// and keys through messages ("clicked", "keyDown", "textFieldSubmit"...) that go to it and
    /// then up through its parents: a program reads them in the MessageHandler of its own Form
    /// class.
    /// </summary>
    public partial class StandardLibrary
    {
        #region Controls

        /// <summary>
        /// A method whose body runs on the object of the call and returns its result, or any
        /// value without one.
        /// </summary>
        private void addMethod<T>(LiquidClass liquidClass, string name, string parameters, LiquidClass returnClass, Func<T, NativeCall, object> body) where T : Liquid.Object
        {
            // The call's object is cast with `as`, so if it is not a T the body receives null
            // rather than failing the cast. The same returnClass goes both to the registration and
            // to native(...), which wraps the typed lambda into the untyped call form that the
            // non-generic addMethod takes.
            addMethod(liquidClass, name, parameters, returnClass, LiquidClass.None, native(returnClass, call => body(call.This as T, call)));
        }

        /// <summary>
        /// The overload for members with no result. It declares LiquidClass.None as the return
        /// class and turns the Action into a function that returns null, so it can reuse the typed
        /// overload above.
        /// </summary>
        private void addMethod<T>(LiquidClass liquidClass, string name, string parameters, Action<T, NativeCall> body) where T : Liquid.Object
        {
            // The null returned here is the "no value" result of every method registered through
            // this overload, for example ClearRegions or Check.
            addMethod<T>(liquidClass, name, parameters, LiquidClass.None, (o, call) => { body(o, call); return null; });
        }

        private void bindMessage()
        {
            var c = LiquidClass.Message;

            // The four getters read the message's fields unchanged. From and To come back as plain
            // Object, so a script must treat the sender and receiver as untyped. Type and
            // Parameters come back as strings.
            addMethod<Message>(c, "GetFrom", "()", LiquidClass.Object, (m, call) => m.From);
            addMethod<Message>(c, "GetTo", "()", LiquidClass.Object, (m, call) => m.To);
            addMethod<Message>(c, "GetType", "()", LiquidClass.String, (m, call) => m.Type);
            addMethod<Message>(c, "GetParameters", "()", LiquidClass.String, (m, call) => m.Parameters);
        }

        private void bindCommandLine()
        {
            // The argument index is the script's int, passed as is to CommandLine.GetArgument. How
            // an index past the end is answered depends on that method.
            addMethod<CommandLine>(LiquidClass.CommandLine, "GetArgument", "(int)", LiquidClass.String, (o, call) => o.GetArgument(call.Int(0)));
        }

        private void bindControl()
        {
            var c = LiquidClass.Control;

            // Several Control members below share a name with different signature strings, such as
            // SetBackgroundColor with "(color)" and "(color,color,color)". Each pair is registered
            // twice, once per parameter list.
            addMethod<Control>(c, "Constructor", "(int,int)", (o, call) => o.Constructor(call.Int(0), call.Int(1)));
            // There is no C# AnchorPoint method: the binding writes AnchorX from argument 0 and
            // AnchorY from argument 1 directly. GetAnchorX and GetAnchorY below read back the same
            // properties.
            addMethod<Control>(c, "AnchorPoint", "(float,float)", (o, call) => { o.AnchorX = call.Float(0); o.AnchorY = call.Float(1); });
            addMethod<Control>(c, "ClearRegions", "()", (o, call) => o.ClearRegions());
            addMethod<Control>(c, "GetAnchorX", "()", LiquidClass.Float, (o, call) => o.AnchorX);
            addMethod<Control>(c, "GetAnchorY", "()", LiquidClass.Float, (o, call) => o.AnchorY);
            addMethod<Control>(c, "GetBitmap", "()", LiquidClass.Bitmap, (o, call) => o.Bitmap);
            addMethod<Control>(c, "GetFont", "()", LiquidClass.Font, (o, call) => o.Font);
            addMethod<Control>(c, "GetHeight", "()", LiquidClass.Int, (o, call) => o.Height);
            addMethod<Control>(c, "GetWidth", "()", LiquidClass.Int, (o, call) => o.Width);
            // The int is cast straight to HorizontalAlignment. A C# enum cast does not check the
            // value, so any int reaches HAlign, including one that matches no named member. VAlign
            // below works the same way with VerticalAlignment.
            addMethod<Control>(c, "HAlign", "(int)", (o, call) => o.HAlign((HorizontalAlignment)call.Int(0)));
            // HideBackground and ShowBackground only flip DrawBackground, and HideBorder and
            // ShowBorder flip DrawBorder. No C# method runs, so whatever redraw follows depends on
            // how those properties are read.
            addMethod<Control>(c, "HideBackground", "()", (o, call) => o.DrawBackground = false);
            addMethod<Control>(c, "HideBorder", "()", (o, call) => o.DrawBorder = false);
            // Five ints are forwarded in the script's order, and Region receives them as given.
            // ClearRegions above is the member that removes regions.
            addMethod<Control>(c, "Region", "(int,int,int,int,int)", (o, call) => o.Region(call.Int(0), call.Int(1), call.Int(2), call.Int(3), call.Int(4)));
            addMethod<Control>(c, "Resize", "(int,int)", (o, call) => o.Resize(call.Int(0), call.Int(1)));
            // The one-color and three-color overloads go to the matching C# overloads; the same
            // pattern holds for the border, foreground and thumb colors.
            addMethod<Control>(c, "SetBackgroundColor", "(color)", (o, call) => o.SetBackgroundColor(call.Color(0)));
            addMethod<Control>(c, "SetBackgroundColor", "(color,color,color)", (o, call) => o.SetBackgroundColor(call.Color(0), call.Color(1), call.Color(2)));
            addMethod<Control>(c, "SetBorderColor", "(color)", (o, call) => o.SetBorderColor(call.Color(0)));
            addMethod<Control>(c, "SetBorderColor", "(color,color,color)", (o, call) => o.SetBorderColor(call.Color(0), call.Color(1), call.Color(2)));
            // A Font argument that is of another class arrives as null through `as Font`. SetFont
            // is then called with null.
            addMethod<Control>(c, "SetFont", "(Font)", (o, call) => o.SetFont(call.Object(0) as Font));
            addMethod<Control>(c, "SetForegroundColor", "(color)", (o, call) => o.SetForegroundColor(call.Color(0)));
            addMethod<Control>(c, "SetForegroundColor", "(color,color,color)", (o, call) => o.SetForegroundColor(call.Color(0), call.Color(1), call.Color(2)));
            addMethod<Control>(c, "SetTextureCoordinates", "(float,float,float,float)", (o, call) => o.SetTextureCoordinates(call.Float(0), call.Float(1), call.Float(2), call.Float(3)));
            addMethod<Control>(c, "ShowBackground", "()", (o, call) => o.DrawBackground = true);
            addMethod<Control>(c, "ShowBorder", "()", (o, call) => o.DrawBorder = true);
            addMethod<Control>(c, "VAlign", "(int)", (o, call) => o.VAlign((VerticalAlignment)call.Int(0)));
        }

        private void bindLabel()
        {
            var c = LiquidClass.Label;

            // Three Label constructors: caption only; caption and font; position, caption and
            // font. The second and third pass the font through `as Font`, so a wrong class becomes
            // null.
            addMethod<Label>(c, "Constructor", "(string)", (o, call) => o.Constructor(call.String(0)));
            addMethod<Label>(c, "Constructor", "(string,Font)", (o, call) => o.Constructor(call.String(0), call.Object(1) as Font));
            addMethod<Label>(c, "Constructor", "(int,int,string,Font)", (o, call) => o.Constructor(call.Int(0), call.Int(1), call.String(2), call.Object(3) as Font));
            addMethod<Label>(c, "GetCaption", "()", LiquidClass.String, (o, call) => o.Caption);
            // HAlignText and VAlignText cast ints to the alignment enums, just as HAlign and
            // VAlign do on Control, but they call the Label's own text-alignment methods.
            addMethod<Label>(c, "HAlignText", "(int)", (o, call) => o.HAlignText((HorizontalAlignment)call.Int(0)));
            addMethod<Label>(c, "SetCaption", "(string)", (o, call) => o.SetCaption(call.String(0)));
            addMethod<Label>(c, "VAlignText", "(int)", (o, call) => o.VAlignText((VerticalAlignment)call.Int(0)));
        }

        private void bindCheckbox()
        {
            var c = LiquidClass.Checkbox;

            // The checkbox's script state is the bool State. Check, Uncheck and Toggle change it
            // only through the C# methods, with no setter bound.
            addMethod<Checkbox>(c, "Constructor", "(int,int,string)", (o, call) => o.Constructor(call.Int(0), call.Int(1), call.String(2)));
            addMethod<Checkbox>(c, "Check", "()", (o, call) => o.Check());
            addMethod<Checkbox>(c, "GetCaption", "()", LiquidClass.String, (o, call) => o.Caption);
            addMethod<Checkbox>(c, "GetState", "()", LiquidClass.Bool, (o, call) => o.State);
            addMethod<Checkbox>(c, "SetCaption", "(string)", (o, call) => o.SetCaption(call.String(0)));
            addMethod<Checkbox>(c, "Toggle", "()", (o, call) => o.Toggle());
            addMethod<Checkbox>(c, "Uncheck", "()", (o, call) => o.Uncheck());
        }

        private void bindRadioButton()
        {
            var c = LiquidClass.RadioButton;

            addMethod<RadioButton>(c, "Constructor", "(int,int)", (o, call) => o.Constructor(call.Int(0), call.Int(1)));
            // AddItem returns whatever int the C# AddItem gives back. DeleteItem, GetItem and
            // SetItem address items by an int, and SetOption and GetOption use an int for the
            // chosen option.
            addMethod<RadioButton>(c, "AddItem", "(string)", LiquidClass.Int, (o, call) => o.AddItem(call.String(0)));
            addMethod<RadioButton>(c, "DeleteItem", "(int)", (o, call) => o.DeleteItem(call.Int(0)));
            addMethod<RadioButton>(c, "GetItem", "(int)", LiquidClass.String, (o, call) => o.GetItem(call.Int(0)));
            addMethod<RadioButton>(c, "GetLineGap", "()", LiquidClass.Int, (o, call) => o.LineGap);
            addMethod<RadioButton>(c, "GetOption", "()", LiquidClass.Int, (o, call) => o.Option);
            addMethod<RadioButton>(c, "SetItem", "(int,string)", (o, call) => o.SetItem(call.Int(0), call.String(1)));
            // SetLineGap and GetLineGap pair a C# setter method with a read of the LineGap
            // property, the same split as SetOption and Option.
            addMethod<RadioButton>(c, "SetLineGap", "(int)", (o, call) => o.SetLineGap(call.Int(0)));
            addMethod<RadioButton>(c, "SetOption", "(int)", (o, call) => o.SetOption(call.Int(0)));
        }

        private void bindButton()
        {
            var c = LiquidClass.Button;

            // A Button is bound with three members only: constructor, caption getter and caption
            // setter. Everything else comes from the Control bindings.
            addMethod<Button>(c, "Constructor", "(int,int,string)", (o, call) => o.Constructor(call.Int(0), call.Int(1), call.String(2)));
            addMethod<Button>(c, "GetCaption", "()", LiquidClass.String, (o, call) => o.Caption);
            addMethod<Button>(c, "SetCaption", "(string)", (o, call) => o.SetCaption(call.String(0)));
        }

        private void bindIcon()
        {
            var c = LiquidClass.Icon;

            // The Image argument goes through `as Image`, so another class becomes null. Draggable
            // and Selectable below write the C# properties directly from a script bool.
            addMethod<Icon>(c, "Constructor", "(Image,string)", (o, call) => o.Constructor(call.Object(0) as Image, call.String(1)));
            addMethod<Icon>(c, "Draggable", "(bool)", (o, call) => o.Draggable = call.Bool(0));
            addMethod<Icon>(c, "GetCaption", "()", LiquidClass.String, (o, call) => o.Caption);
            addMethod<Icon>(c, "Selectable", "(bool)", (o, call) => o.Selectable = call.Bool(0));
            addMethod<Icon>(c, "SetCaption", "(string)", (o, call) => o.SetCaption(call.String(0)));
        }

        private void bindHSB()
        {
            var c = LiquidClass.HSB;

            // Six ints go to the HSB constructor in order, and Change takes four. Form.AddHSB
            // forwards the same six ints in the same order, so the two stay in step.
            addMethod<HSB>(c, "Constructor", "(int,int,int,int,int,int)", (o, call) => o.Constructor(call.Int(0), call.Int(1), call.Int(2), call.Int(3), call.Int(4), call.Int(5)));
            addMethod<HSB>(c, "Change", "(int,int,int,int)", (o, call) => o.Change(call.Int(0), call.Int(1), call.Int(2), call.Int(3)));
            addMethod<HSB>(c, "GetIncrement", "()", LiquidClass.Int, (o, call) => o.Increment);
            addMethod<HSB>(c, "GetPosition", "()", LiquidClass.Int, (o, call) => o.Position);
            addMethod<HSB>(c, "SetIncrement", "(int)", (o, call) => o.SetIncrement(call.Int(0)));
            addMethod<HSB>(c, "SetPosition", "(int)", (o, call) => o.SetPosition(call.Int(0)));
            addMethod<HSB>(c, "SetThumbColor", "(color)", (o, call) => o.SetThumbColor(call.Color(0)));
            addMethod<HSB>(c, "SetThumbColor", "(color,color,color)", (o, call) => o.SetThumbColor(call.Color(0), call.Color(1), call.Color(2)));
        }

        private void bindVSB()
        {
            var c = LiquidClass.VSB;

            // VSB is bound with the same members and signatures as HSB, calling the VSB type's own
            // methods.
            addMethod<VSB>(c, "Constructor", "(int,int,int,int,int,int)", (o, call) => o.Constructor(call.Int(0), call.Int(1), call.Int(2), call.Int(3), call.Int(4), call.Int(5)));
            addMethod<VSB>(c, "Change", "(int,int,int,int)", (o, call) => o.Change(call.Int(0), call.Int(1), call.Int(2), call.Int(3)));
            addMethod<VSB>(c, "GetIncrement", "()", LiquidClass.Int, (o, call) => o.Increment);
            addMethod<VSB>(c, "GetPosition", "()", LiquidClass.Int, (o, call) => o.Position);
            addMethod<VSB>(c, "SetIncrement", "(int)", (o, call) => o.SetIncrement(call.Int(0)));
            addMethod<VSB>(c, "SetPosition", "(int)", (o, call) => o.SetPosition(call.Int(0)));
            addMethod<VSB>(c, "SetThumbColor", "(color)", (o, call) => o.SetThumbColor(call.Color(0)));
            addMethod<VSB>(c, "SetThumbColor", "(color,color,color)", (o, call) => o.SetThumbColor(call.Color(0), call.Color(1), call.Color(2)));
        }

        private void bindView()
        {
            var c = LiquidClass.View;

            // The two- and four-int constructors are forwarded unchanged. The view and document
            // sizes are read through separate getters, and ResizeDocument changes only the
            // document size.
            addMethod<View>(c, "Constructor", "(int,int)", (o, call) => o.Constructor(call.Int(0), call.Int(1)));
            addMethod<View>(c, "Constructor", "(int,int,int,int)", (o, call) => o.Constructor(call.Int(0), call.Int(1), call.Int(2), call.Int(3)));
            addMethod<View>(c, "GetDocumentHeight", "()", LiquidClass.Int, (o, call) => o.DocumentHeight);
            addMethod<View>(c, "GetDocumentWidth", "()", LiquidClass.Int, (o, call) => o.DocumentWidth);
            addMethod<View>(c, "GetViewHeight", "()", LiquidClass.Int, (o, call) => o.ViewHeight);
            addMethod<View>(c, "GetViewWidth", "()", LiquidClass.Int, (o, call) => o.ViewWidth);
            // Each Show/Hide pair calls a separate C# method for the horizontal bar, vertical bar
            // and status bar, rather than setting a flag here.
            addMethod<View>(c, "HideHSB", "()", (o, call) => o.HideHSB());
            addMethod<View>(c, "HideStatusBar", "()", (o, call) => o.HideStatusBar());
            addMethod<View>(c, "HideVSB", "()", (o, call) => o.HideVSB());
            addMethod<View>(c, "ResizeDocument", "(int,int)", (o, call) => o.ResizeDocument(call.Int(0), call.Int(1)));
            addMethod<View>(c, "ShowHSB", "()", (o, call) => o.ShowHSB());
            addMethod<View>(c, "ShowStatusBar", "()", (o, call) => o.ShowStatusBar());
            addMethod<View>(c, "ShowVSB", "()", (o, call) => o.ShowVSB());
        }

        /// <summary>
        /// The Add methods hand on the reference the form's new control came with.
        /// </summary>
        private void bindForm()
        {
            var c = LiquidClass.Form;

            // Form has the same two constructor shapes as View, forwarded unchanged.
            addMethod<Form>(c, "Constructor", "(int,int)", (o, call) => o.Constructor(call.Int(0), call.Int(1)));
            addMethod<Form>(c, "Constructor", "(int,int,int,int)", (o, call) => o.Constructor(call.Int(0), call.Int(1), call.Int(2), call.Int(3)));
            // The declared return class is Button, but the script gets ThisId rather than the C#
            // object AddButton returns. Every Add method below does the same for its own control
            // class.
            addMethod<Form>(c, "AddButton", "(int,int,string)", LiquidClass.Button, (o, call) => o.AddButton(call.Int(0), call.Int(1), call.String(2)).ThisId);
            addMethod<Form>(c, "AddCheckbox", "(int,int,string)", LiquidClass.Checkbox, (o, call) => o.AddCheckbox(call.Int(0), call.Int(1), call.String(2)).ThisId);
            addMethod<Form>(c, "AddHSB", "(int,int,int,int,int,int)", LiquidClass.HSB, (o, call) => o.AddHSB(call.Int(0), call.Int(1), call.Int(2), call.Int(3), call.Int(4), call.Int(5)).ThisId);
            addMethod<Form>(c, "AddIcon", "(Image,string)", LiquidClass.Icon, (o, call) => o.AddIcon(call.Object(0) as Image, call.String(1)).ThisId);
            addMethod<Form>(c, "AddImageView", "(Image)", LiquidClass.ImageView, (o, call) => o.AddImageView(call.Object(0) as Image).ThisId);
            addMethod<Form>(c, "AddImageView", "(int,int,Image)", LiquidClass.ImageView, (o, call) => o.AddImageView(call.Int(0), call.Int(1), call.Object(2) as Image).ThisId);
            // The one-argument AddLabel calls the same C# AddLabel as the two-argument form,
            // passing null as the font.
            addMethod<Form>(c, "AddLabel", "(string)", LiquidClass.Label, (o, call) => o.AddLabel(call.String(0), null).ThisId);
            addMethod<Form>(c, "AddLabel", "(string,Font)", LiquidClass.Label, (o, call) => o.AddLabel(call.String(0), call.Object(1) as Font).ThisId);
            addMethod<Form>(c, "AddLabel", "(int,int,string,Font)", LiquidClass.Label, (o, call) => o.AddLabel(call.Int(0), call.Int(1), call.String(2), call.Object(3) as Font).ThisId);
            addMethod<Form>(c, "AddListView", "(int,int)", LiquidClass.ListView, (o, call) => o.AddListView(call.Int(0), call.Int(1)).ThisId);
            addMethod<Form>(c, "AddRadioButton", "(int,int)", LiquidClass.RadioButton, (o, call) => o.AddRadioButton(call.Int(0), call.Int(1)).ThisId);
            addMethod<Form>(c, "AddSprite", "(Image)", LiquidClass.Sprite, (o, call) => o.AddSprite(call.Object(0) as Image).ThisId);
            addMethod<Form>(c, "AddTextField", "(int,int,string)", LiquidClass.TextField, (o, call) => o.AddTextField(call.Int(0), call.Int(1), call.String(2)).ThisId);
            addMethod<Form>(c, "AddVSB", "(int,int,int,int,int,int)", LiquidClass.VSB, (o, call) => o.AddVSB(call.Int(0), call.Int(1), call.Int(2), call.Int(3), call.Int(4), call.Int(5)).ThisId);
            // Unlike the Add methods, Get hands the C# result back as it is, not its ThisId, and
            // declares it as a plain Control.
            addMethod<Form>(c, "Get", "(string)", LiquidClass.Control, (o, call) => o.Get(call.String(0)));
            // Load and Save each take a string and return the bool result of the C# call
            // unchanged.
            addMethod<Form>(c, "Load", "(string)", LiquidClass.Bool, (o, call) => o.Load(call.String(0)));
            // Remove has two overloads: by string, or by a GraphicElement object. A
            // non-GraphicElement argument becomes null through `as`.
            addMethod<Form>(c, "Remove", "(string)", (o, call) => o.Remove(call.String(0)));
            addMethod<Form>(c, "Remove", "(GraphicElement)", (o, call) => o.Remove(call.Object(0) as GraphicElement));
            addMethod<Form>(c, "Save", "(string)", LiquidClass.Bool, (o, call) => o.Save(call.String(0)));
        }

        /// <summary>
        /// Made for an image it shows whole, or of a size it scrolls in (as Form.AddImageView).
        /// </summary>
        private void bindImageView()
        {
            var c = LiquidClass.ImageView;

            // The size comes from the image's own Width and Height, so the argument must be a
            // non-null Image. The last two flags are false here; the sized constructor below
            // passes true for the first of them.
            addMethod<ImageView>(c, "Constructor", "(Image)", (o, call) => { var image = call.Object(0) as Image; o.Constructor(image.Width, image.Height, image, false, false); });
            // Width and height come from the script, so the view can be smaller or larger than the
            // image it holds.
            addMethod<ImageView>(c, "Constructor", "(int,int,Image)", (o, call) => o.Constructor(call.Int(0), call.Int(1), call.Object(2) as Image, true, false));
            addMethod<ImageView>(c, "CanZoom", "(bool)", (o, call) => o.CanZoom(call.Bool(0)));
            addMethod<ImageView>(c, "GetImage", "()", LiquidClass.Image, (o, call) => o.Image);
            addMethod<ImageView>(c, "GetShader", "()", LiquidClass.Shader, (o, call) => o.Shader);
            addMethod<ImageView>(c, "SetImage", "(Image)", (o, call) => o.SetImage(call.Object(0) as Image));
            addMethod<ImageView>(c, "SetShader", "(Shader)", (o, call) => o.SetShader(call.Object(0) as Shader));
            // ZoomIn and ZoomOut take a double, forwarded unchanged. CanZoom above sets a bool
            // through the C# method.
            addMethod<ImageView>(c, "ZoomIn", "(double)", (o, call) => o.ZoomIn(call.Double(0)));
            addMethod<ImageView>(c, "ZoomOut", "(double)", (o, call) => o.ZoomOut(call.Double(0)));
        }

        #endregion
    }
}
