/*
 * Registers the script methods of GraphicElement, GraphicElement3D and Sprite. Each addMethod
 * gives a name, a signature string and a body that reads the call's arguments by position and
 * forwards them to the receiver's member of the same name. Calls without a result go through
 * call<T> with the receiver o, while calls with a result use native with the return class and cast
 * c.This. Overloads share a name and differ only by signature, and the 2D element takes int
 * positions where the 3D one takes doubles for every coordinate.
 */
using System;
using BrivoZo.Liquid;

namespace BrivoZo.Exec
{
    public partial class StandardLibrary
    {
        #region GraphicElement, GraphicElement3D, Sprite

        // A program's class draws by its Render(Ortho) or Render(Perspective) method, which the
        // class's Render routine runs (ClassPool.BindMethod) when the element is shown.
        private void bindGraphicElement()
        {
            // Shared by every registration below; none is passed as return class and subclass
            // where nothing is returned.
            var liquidClass = LiquidClass.GraphicElement;
            var none = LiquidClass.None;

            // Constructor is registered like any other method, with an empty signature and no
            // result.
            addMethod(liquidClass, "Constructor", "()", none, none, call<GraphicElement>((o, c) => o.Constructor()));
            addMethod(liquidClass, "Alpha", "(float)", none, none, call<GraphicElement>((o, c) => o.Alpha(c.Float(0))));
            // The signature string and the reads must agree: "(float,int)" is read as c.Float(0)
            // then c.Int(1), because the lambda takes positions on its own.
            addMethod(liquidClass, "AlphaTo", "(float,int)", none, none, call<GraphicElement>((o, c) => o.AlphaTo(c.Float(0), c.Int(1))));
            addMethod(liquidClass, "Center", "()", none, none, call<GraphicElement>((o, c) => o.Center()));
            addMethod(liquidClass, "Hide", "()", none, none, call<GraphicElement>((o, c) => o.Hide()));
            // IsClicked, IsHover and IsVisible are read as properties of the receiver, and native
            // returns the bool under the Bool class.
            addMethod(liquidClass, "IsClicked", "()", LiquidClass.Bool, none, native(LiquidClass.Bool, c => ((GraphicElement)c.This).IsClicked));
            addMethod(liquidClass, "IsHover", "()", LiquidClass.Bool, none, native(LiquidClass.Bool, c => ((GraphicElement)c.This).IsHover));
            addMethod(liquidClass, "IsVisible", "()", LiquidClass.Bool, none, native(LiquidClass.Bool, c => ((GraphicElement)c.This).IsVisible));
            addMethod(liquidClass, "Move", "(int,int)", none, none, call<GraphicElement>((o, c) => o.Move(c.Int(0), c.Int(1))));
            // Unlike Move and MoveRelative, MoveDirection takes doubles rather than ints.
            addMethod(liquidClass, "MoveDirection", "(double,double)", none, none, call<GraphicElement>((o, c) => o.MoveDirection(c.Double(0), c.Double(1))));
            addMethod(liquidClass, "MoveRelative", "(int,int)", none, none, call<GraphicElement>((o, c) => o.MoveRelative(c.Int(0), c.Int(1))));
            addMethod(liquidClass, "MoveTo", "(int,int,int)", none, none, call<GraphicElement>((o, c) => o.MoveTo(c.Int(0), c.Int(1), c.Int(2))));
            // Same name as the overload above, told apart by the trailing bool, which is read from
            // position 3.
            addMethod(liquidClass, "MoveTo", "(int,int,int,bool)", none, none, call<GraphicElement>((o, c) => o.MoveTo(c.Int(0), c.Int(1), c.Int(2), c.Bool(3))));
            addMethod(liquidClass, "Rotate", "(double)", none, none, call<GraphicElement>((o, c) => o.Rotate(c.Double(0))));
            addMethod(liquidClass, "RotateTo", "(double,int)", none, none, call<GraphicElement>((o, c) => o.RotateTo(c.Double(0), c.Int(1))));
            // The bool overloads of RotateTo, ScaleTo and TintTo follow the same pattern, with the
            // bool always last.
            addMethod(liquidClass, "RotateTo", "(double,int,bool)", none, none, call<GraphicElement>((o, c) => o.RotateTo(c.Double(0), c.Int(1), c.Bool(2))));
            addMethod(liquidClass, "Scale", "(double)", none, none, call<GraphicElement>((o, c) => o.Scale(c.Double(0))));
            // Scale takes either one double or two, read from positions 0 and 1.
            addMethod(liquidClass, "Scale", "(double,double)", none, none, call<GraphicElement>((o, c) => o.Scale(c.Double(0), c.Double(1))));
            addMethod(liquidClass, "ScaleTo", "(double,int)", none, none, call<GraphicElement>((o, c) => o.ScaleTo(c.Double(0), c.Int(1))));
            addMethod(liquidClass, "ScaleTo", "(double,int,bool)", none, none, call<GraphicElement>((o, c) => o.ScaleTo(c.Double(0), c.Int(1), c.Bool(2))));
            // Four ScaleTo overloads: one or two doubles, then an int, then an optional bool; the
            // int's position shifts from 1 to 2 when the second double is present.
            addMethod(liquidClass, "ScaleTo", "(double,double,int)", none, none, call<GraphicElement>((o, c) => o.ScaleTo(c.Double(0), c.Double(1), c.Int(2))));
            addMethod(liquidClass, "ScaleTo", "(double,double,int,bool)", none, none, call<GraphicElement>((o, c) => o.ScaleTo(c.Double(0), c.Double(1), c.Int(2), c.Bool(3))));
            addMethod(liquidClass, "Show", "()", none, none, call<GraphicElement>((o, c) => o.Show()));
            // Read with c.Color to match the color type name in the signature.
            addMethod(liquidClass, "Tint", "(color)", none, none, call<GraphicElement>((o, c) => o.Tint(c.Color(0))));
            addMethod(liquidClass, "TintTo", "(color,int)", none, none, call<GraphicElement>((o, c) => o.TintTo(c.Color(0), c.Int(1))));
            addMethod(liquidClass, "TintTo", "(color,int,bool)", none, none, call<GraphicElement>((o, c) => o.TintTo(c.Color(0), c.Int(1), c.Bool(2))));
        }

        private void bindGraphicElement3D()
        {
            // The 3D set registers no IsClicked, IsHover or IsVisible and no bool overloads; every
            // position, rotation and scale is three doubles.
            var liquidClass = LiquidClass.GraphicElement3D;
            var none = LiquidClass.None;

            addMethod(liquidClass, "Constructor", "()", none, none, call<GraphicElement3D>((o, c) => o.Constructor()));
            addMethod(liquidClass, "Alpha", "(float)", none, none, call<GraphicElement3D>((o, c) => o.Alpha(c.Float(0))));
            addMethod(liquidClass, "AlphaTo", "(float,int)", none, none, call<GraphicElement3D>((o, c) => o.AlphaTo(c.Float(0), c.Int(1))));
            addMethod(liquidClass, "Center", "()", none, none, call<GraphicElement3D>((o, c) => o.Center()));
            addMethod(liquidClass, "Hide", "()", none, none, call<GraphicElement3D>((o, c) => o.Hide()));
            addMethod(liquidClass, "Move", "(double,double,double)", none, none, call<GraphicElement3D>((o, c) => o.Move(c.Double(0), c.Double(1), c.Double(2))));
            addMethod(liquidClass, "MoveRelative", "(double,double,double)", none, none, call<GraphicElement3D>((o, c) => o.MoveRelative(c.Double(0), c.Double(1), c.Double(2))));
            // Three doubles, then an int read from position 3.
            addMethod(liquidClass, "MoveTo", "(double,double,double,int)", none, none, call<GraphicElement3D>((o, c) => o.MoveTo(c.Double(0), c.Double(1), c.Double(2), c.Int(3))));
            addMethod(liquidClass, "Rotate", "(double,double,double)", none, none, call<GraphicElement3D>((o, c) => o.Rotate(c.Double(0), c.Double(1), c.Double(2))));
            addMethod(liquidClass, "RotateTo", "(double,double,double,int)", none, none, call<GraphicElement3D>((o, c) => o.RotateTo(c.Double(0), c.Double(1), c.Double(2), c.Int(3))));
            addMethod(liquidClass, "Scale", "(double,double,double)", none, none, call<GraphicElement3D>((o, c) => o.Scale(c.Double(0), c.Double(1), c.Double(2))));
            addMethod(liquidClass, "ScaleTo", "(double,double,double,int)", none, none, call<GraphicElement3D>((o, c) => o.ScaleTo(c.Double(0), c.Double(1), c.Double(2), c.Int(3))));
            addMethod(liquidClass, "Show", "()", none, none, call<GraphicElement3D>((o, c) => o.Show()));
            addMethod(liquidClass, "Tint", "(color)", none, none, call<GraphicElement3D>((o, c) => o.Tint(c.Color(0))));
            addMethod(liquidClass, "TintTo", "(color,int)", none, none, call<GraphicElement3D>((o, c) => o.TintTo(c.Color(0), c.Int(1))));
        }

        private void bindSprite()
        {
            var liquidClass = LiquidClass.Sprite;
            var none = LiquidClass.None;

            // Two constructors: a size given as two ints, or an Image.
            addMethod(liquidClass, "Constructor", "(int,int)", none, none, call<Sprite>((o, c) => o.Constructor(c.Int(0), c.Int(1))));
            // The argument is cast with as, so an object that is not an Image reaches Constructor
            // as null; the same holds for the Sprite and Shader arguments below.
            addMethod(liquidClass, "Constructor", "(Image)", none, none, call<Sprite>((o, c) => o.Constructor(c.Object(0) as Image)));
            // The list is the program's: its names are the list's strings.
            addMethod(liquidClass, "GetSubTextureNames", "()", LiquidClass.List, LiquidClass.String, native(LiquidClass.List, c => ToolsAndAPIHandlers.strings(c, LiquidClass.List, ((Sprite)c.This).GetSubTextureNames())));
            // The int is cast to HorizontalAlignment unchecked, so any int reaches HAlign; VAlign
            // does the same with VerticalAlignment.
            addMethod(liquidClass, "HAlign", "(int)", none, none, call<Sprite>((o, c) => o.HAlign((HorizontalAlignment)c.Int(0))));
            addMethod(liquidClass, "HasSubTexture", "(string)", LiquidClass.Bool, none, native(LiquidClass.Bool, c => ((Sprite)c.This).HasSubTexture(c.String(0))));
            // Inside, Intersect and Touch each take another Sprite and return a bool through
            // native.
            addMethod(liquidClass, "Inside", "(Sprite)", LiquidClass.Bool, none, native(LiquidClass.Bool, c => ((Sprite)c.This).Inside(c.Object(0) as Sprite)));
            addMethod(liquidClass, "Intersect", "(Sprite)", LiquidClass.Bool, none, native(LiquidClass.Bool, c => ((Sprite)c.This).Intersect(c.Object(0) as Sprite)));
            addMethod(liquidClass, "SelectSubTexture", "(string)", none, none, call<Sprite>((o, c) => o.SelectSubTexture(c.String(0))));
            addMethod(liquidClass, "SelectSubTextureFull", "()", none, none, call<Sprite>((o, c) => o.SelectSubTextureFull()));
            addMethod(liquidClass, "SetImage", "(Image)", none, none, call<Sprite>((o, c) => o.SetImage(c.Object(0) as Image)));
            addMethod(liquidClass, "SetShader", "(Shader)", none, none, call<Sprite>((o, c) => o.SetShader(c.Object(0) as Shader)));
            addMethod(liquidClass, "SetTextureCoordinates", "(float,float,float,float)", none, none, call<Sprite>((o, c) => o.SetTextureCoordinates(c.Float(0), c.Float(1), c.Float(2), c.Float(3))));
            // The longer overload adds two ints, read from positions 4 and 5, after the four
            // floats.
            addMethod(liquidClass, "SetTextureCoordinates", "(float,float,float,float,int,int)", none, none, call<Sprite>((o, c) => o.SetTextureCoordinates(c.Float(0), c.Float(1), c.Float(2), c.Float(3), c.Int(4), c.Int(5))));
            addMethod(liquidClass, "Touch", "(Sprite)", LiquidClass.Bool, none, native(LiquidClass.Bool, c => ((Sprite)c.This).Touch(c.Object(0) as Sprite)));
            addMethod(liquidClass, "VAlign", "(int)", none, none, call<Sprite>((o, c) => o.VAlign((VerticalAlignment)c.Int(0))));
        }

        #endregion
    }
}
