/*
 * Builds each native routine as a readonly delegate field, using one of three factories. call<T>
 * is used wherever the binder registers a None return. get<T> is used where the binder registers a
 * value, and its first argument names that value's LiquidClass. native is used where the routine
 * reads the context itself, through c.This or c.Sandbox. Arguments are read from the context by
 * position (c.String(0), c.Int(1)), in the order of the parameter signature the matching binder
 * registers. Field initializers run before any constructor body, so every field here already holds
 * its delegate when the StandardLibrary constructor invokes the binders that hand these fields to
 * addMethod and addFunction.
 */
using System;
using System.Linq;
using BrivoZo.Liquid;
using Stream = BrivoZo.Liquid.Stream;
using TextWriter = BrivoZo.Liquid.TextWriter;

namespace BrivoZo.Exec
{
    /// <summary>
    /// The native routines StandardLibrary.DataAndMedia.cs registers, in the VM's convention, each
    /// calling the class's own method. Numbers are written as the VM's string conversions write
    /// them.
    /// </summary>
    public partial class StandardLibrary
    {
        // Text Writer

        private readonly FunctionDelegate TW_Constructor = call<TextWriter>((o, c) => o.Constructor((Stream)c.Object(0)));
        /// <summary>
        /// Each numeric overload turns its argument into a string with Convert.ToString and then
        /// calls the same Write(string), so an int argument of -7 reaches the writer as "-7".
        /// </summary>
        private readonly FunctionDelegate TW_Write_Int = call<TextWriter>((o, c) => o.Write(Convert.ToString(c.Int(0))));
        private readonly FunctionDelegate TW_Write_Long = call<TextWriter>((o, c) => o.Write(Convert.ToString(c.Long(0))));
        private readonly FunctionDelegate TW_Write_Double = call<TextWriter>((o, c) => o.Write(Convert.ToString(c.Double(0))));
        private readonly FunctionDelegate TW_Write_String = call<TextWriter>((o, c) => o.Write(c.String(0)));
        /// <summary>
        /// The parameterless WriteLine reads no argument from c, matching its "()" signature;
        /// reading c.Int(0) here would look for an argument the script never passed.
        /// </summary>
        private readonly FunctionDelegate TW_WriteLine = call<TextWriter>((o, c) => o.WriteLine());
        private readonly FunctionDelegate TW_WriteLine_Int = call<TextWriter>((o, c) => o.WriteLine(Convert.ToString(c.Int(0))));
        private readonly FunctionDelegate TW_WriteLine_Long = call<TextWriter>((o, c) => o.WriteLine(Convert.ToString(c.Long(0))));
        private readonly FunctionDelegate TW_WriteLine_Double = call<TextWriter>((o, c) => o.WriteLine(Convert.ToString(c.Double(0))));
        private readonly FunctionDelegate TW_WriteLine_String = call<TextWriter>((o, c) => o.WriteLine(c.String(0)));

        // Delimited Text Reader

        private readonly FunctionDelegate DR_Constructor = call<DelimitedReader>((o, c) => o.Constructor((Stream)c.Object(0)));

        // Data

        private readonly FunctionDelegate DA_Create = get<Data>(LiquidClass.Bool, (o, c) => o.Create());
        /// <summary>
        /// Create, CreateFile, OpenFile, SaveFile and SaveFileAs are built with get and Bool, so
        /// whatever these Data methods return is handed to the script as its Bool result.
        /// </summary>
        private readonly FunctionDelegate DA_CreateFile = get<Data>(LiquidClass.Bool, (o, c) => o.CreateFile(c.String(0)));
        private readonly FunctionDelegate DA_DiscardChanges = call<Data>((o, c) => o.DiscardChanges());
        /// <summary>
        /// GetPath reads the Path property directly rather than calling a method.
        /// </summary>
        private readonly FunctionDelegate DA_GetPath = get<Data>(LiquidClass.String, (o, c) => o.Path);
        private readonly FunctionDelegate DA_OpenFile = get<Data>(LiquidClass.Bool, (o, c) => o.OpenFile(c.String(0)));
        private readonly FunctionDelegate DA_RenameFile = call<Data>((o, c) => o.RenameFile(c.String(0)));
        private readonly FunctionDelegate DA_SaveFile = get<Data>(LiquidClass.Bool, (o, c) => o.SaveFile());
        private readonly FunctionDelegate DA_SaveFileAs = get<Data>(LiquidClass.Bool, (o, c) => o.SaveFileAs(c.String(0)));

        // Database

        private readonly FunctionDelegate DB_Constructor = call<Database>((o, c) => o.Constructor());
        /// <summary>
        /// The path arrives as argument 0, matching the "(string)" constructor signature; the "()"
        /// constructor above reads no argument at all.
        /// </summary>
        private readonly FunctionDelegate DB_Constructor_Path = call<Database>((o, c) => o.Constructor(c.String(0)));
        private readonly FunctionDelegate DB_ClearError = call<Database>((o, c) => o.ClearError());
        /// <summary>
        /// The two string arguments are passed in script order, argument 0 first, to DeleteKey. No
        /// result is returned, because the binder registers this method with None.
        /// </summary>
        private readonly FunctionDelegate DB_DeleteKey = call<Database>((o, c) => o.DeleteKey(c.String(0), c.String(1)));
        /// <summary>
        /// The script-side name is ExecuteCommand, but the routine calls ExecuteNonQuery; its Int
        /// result goes back to the script unchanged.
        /// </summary>
        private readonly FunctionDelegate DB_ExecuteCommand = get<Database>(LiquidClass.Int, (o, c) => o.ExecuteNonQuery(c.String(0)));
        private readonly FunctionDelegate DB_ExecuteReader = get<Database>(LiquidClass.Bool, (o, c) => o.ExecuteReader(c.String(0)));
        private readonly FunctionDelegate DB_ExecuteScalar = get<Database>(LiquidClass.String, (o, c) => o.ExecuteScalar(c.String(0)));
        private readonly FunctionDelegate DB_GetError = get<Database>(LiquidClass.String, (o, c) => o.GetError());
        private readonly FunctionDelegate DB_GetKey = get<Database>(LiquidClass.String, (o, c) => o.GetKey(c.String(0), c.String(1)));
        private readonly FunctionDelegate DB_GetKeySafe = get<Database>(LiquidClass.String, (o, c) => o.GetKeySafe(c.String(0), c.String(1)));
        /// <summary>
        /// RecordsAffected, HasErrors and HasRows are properties, so these getters read state left
        /// by an earlier call rather than running a query.
        /// </summary>
        private readonly FunctionDelegate DB_GetRecordsAffected = get<Database>(LiquidClass.Int, (o, c) => o.RecordsAffected);
        private readonly FunctionDelegate DB_GetResult = get<Database>(LiquidClass.String, (o, c) => o.GetResult(c.Int(0)));
        private readonly FunctionDelegate DB_GetResults = get<Database>(LiquidClass.String, (o, c) => o.GetResults());
        /// <summary>
        /// Both the List and HashSet getters read the same o.GetResultsList(). The only difference
        /// is the collection class passed to ToolsAndAPIHandlers.strings, which builds the script
        /// collection from those strings.
        /// </summary>
        private readonly FunctionDelegate DB_GetResultsList = get<Database>(LiquidClass.List, (o, c) => ToolsAndAPIHandlers.strings(c, LiquidClass.List, o.GetResultsList()));
        private readonly FunctionDelegate DB_GetResultsSet = get<Database>(LiquidClass.HashSet, (o, c) => ToolsAndAPIHandlers.strings(c, LiquidClass.HashSet, o.GetResultsList()));
        private readonly FunctionDelegate DB_GetVersion = get<Database>(LiquidClass.String, (o, c) => o.GetVersion());
        private readonly FunctionDelegate DB_HasErrors = get<Database>(LiquidClass.Bool, (o, c) => o.HasErrors);
        private readonly FunctionDelegate DB_HasKey = get<Database>(LiquidClass.Bool, (o, c) => o.HasKey(c.String(0), c.String(1)));
        private readonly FunctionDelegate DB_HasRows = get<Database>(LiquidClass.Bool, (o, c) => o.HasRows);
        /// <summary>
        /// InsertKey, UpdateKey and UpsertKey pass arguments 0, 1 and 2 in the same order as the
        /// "(string,string,string)" signature.
        /// </summary>
        private readonly FunctionDelegate DB_InsertKey = get<Database>(LiquidClass.Int, (o, c) => o.InsertKey(c.String(0), c.String(1), c.String(2)));
        private readonly FunctionDelegate DB_LogToFile = call<Database>((o, c) => o.LogToFile(c.String(0)));
        private readonly FunctionDelegate DB_Read = get<Database>(LiquidClass.Bool, (o, c) => o.Read());
        private readonly FunctionDelegate DB_RunScript = get<Database>(LiquidClass.Int, (o, c) => o.RunScript(c.String(0)));
        private readonly FunctionDelegate DB_StopLogging = call<Database>((o, c) => o.StopLogging());
        private readonly FunctionDelegate DB_UpdateKey = get<Database>(LiquidClass.Int, (o, c) => o.UpdateKey(c.String(0), c.String(1), c.String(2)));
        private readonly FunctionDelegate DB_UpsertKey = get<Database>(LiquidClass.Int, (o, c) => o.UpsertKey(c.String(0), c.String(1), c.String(2)));

        // Image Generator: the class has no other way to be made, so Create makes it and gives
        // its error text ("" when the service is there)

        private readonly FunctionDelegate IG_Create = native(LiquidClass.String, c =>
        {
            var imageGenerator = (ImageGenerator)c.This;
            // Constructor must run before Error is read, so that the returned text describes this
            // construction attempt rather than an earlier state of the object.
            imageGenerator.Constructor();
            return imageGenerator.Error;
        });

        // Font: Code and Sans are the program's own fonts, at the size its views use

        private readonly FunctionDelegate FO_Constructor = call<Font>((o, c) => o.Constructor(c.String(0), c.Int(1)));
        /// <summary>
        /// Code and Sans are built with native and never touch c.This, which is why the binder can
        /// register them as class functions. The two fonts differ in resource name and in size
        /// constant: GUI_CODE_SIZE versus GUI_FONT_SIZE.
        /// </summary>
        private readonly FunctionDelegate FO_Code = native(LiquidClass.Font, c => c.Sandbox.GetResourceFont("Code", Program.GUI_CODE_SIZE));
        private readonly FunctionDelegate FO_Sans = native(LiquidClass.Font, c => c.Sandbox.GetResourceFont("Sans", Program.GUI_FONT_SIZE));
        /// <summary>
        /// The font list comes from the sandbox rather than from a Font instance, and is turned
        /// into a script List by the same strings helper the Database getters use.
        /// </summary>
        private readonly FunctionDelegate FO_GetFontList = native(LiquidClass.List, c => ToolsAndAPIHandlers.strings(c, LiquidClass.List, c.Sandbox.GetFontList()));
        private readonly FunctionDelegate FO_GetAscender = get<Font>(LiquidClass.Int, (o, c) => o.Ascender);
        private readonly FunctionDelegate FO_GetDescender = get<Font>(LiquidClass.Int, (o, c) => o.Descender);
        private readonly FunctionDelegate FO_GetFullHeight = get<Font>(LiquidClass.Int, (o, c) => o.GetFullHeight());
        private readonly FunctionDelegate FO_GetHeight = get<Font>(LiquidClass.Int, (o, c) => o.GetHeight());
        private readonly FunctionDelegate FO_GetName = get<Font>(LiquidClass.String, (o, c) => o.FontName);
        private readonly FunctionDelegate FO_GetSize = get<Font>(LiquidClass.Int, (o, c) => o.FontSize);
        /// <summary>
        /// GetWidth(int) and GetWidth(string) both call a C# GetWidth; the type of the argument
        /// read, c.Int(0) or c.String(0), selects the C# overload.
        /// </summary>
        private readonly FunctionDelegate FO_GetWidth = get<Font>(LiquidClass.Int, (o, c) => o.GetWidth(c.Int(0)));
        private readonly FunctionDelegate FO_StringWidth = get<Font>(LiquidClass.Int, (o, c) => o.GetWidth(c.String(0)));
        private readonly FunctionDelegate FO_IsAvailable = get<Font>(LiquidClass.Bool, (o, c) => o.IsAvailable(c.Int(0)));
        /// <summary>
        /// The family is looked up by the name in argument 0, and the size is read from argument 1.
        /// The style is always Regular, so Get("Sans", 12) yields the regular 12-size face of that
        /// family.
        /// </summary>
        private readonly FunctionDelegate FF_Get = native(LiquidClass.Font, c => c.Sandbox.GetResourceFontFamily(c.String(0)).Get(c.Int(1), FontFamily.Style.Regular));

        // Sound, Radio and Voice

        private readonly FunctionDelegate SO_Constructor = call<Sound>((o, c) => o.Constructor(c.String(0)));
        /// <summary>
        /// The current and total times are returned as Double, while Radio's GetPosition below
        /// returns a Long.
        /// </summary>
        private readonly FunctionDelegate SO_GetCurrentTime = get<Sound>(LiquidClass.Double, (o, c) => o.GetCurrentTime());
        private readonly FunctionDelegate SO_GetPath = get<Sound>(LiquidClass.String, (o, c) => o.Path);
        private readonly FunctionDelegate SO_GetTotalTime = get<Sound>(LiquidClass.Double, (o, c) => o.GetTotalTime());
        private readonly FunctionDelegate SO_Pause = call<Sound>((o, c) => o.Pause());
        private readonly FunctionDelegate SO_Play = call<Sound>((o, c) => o.Play());
        private readonly FunctionDelegate SO_Resume = call<Sound>((o, c) => o.Resume());
        private readonly FunctionDelegate SO_Stop = call<Sound>((o, c) => o.Stop());
        private readonly FunctionDelegate SO_Volume = call<Sound>((o, c) => o.Volume(c.Int(0)));
        private readonly FunctionDelegate SR_Constructor = call<Radio>((o, c) => o.Constructor(c.String(0)));
        /// <summary>
        /// GetPosition is the only Radio routine that returns a value; the rest are built with call
        /// and return None.
        /// </summary>
        private readonly FunctionDelegate SR_GetPosition = get<Radio>(LiquidClass.Long, (o, c) => o.GetPosition());
        private readonly FunctionDelegate SR_Pause = call<Radio>((o, c) => o.Pause());
        private readonly FunctionDelegate SR_Play = call<Radio>((o, c) => o.Play());
        private readonly FunctionDelegate SR_Stop = call<Radio>((o, c) => o.Stop());
        private readonly FunctionDelegate SR_Volume = call<Radio>((o, c) => o.Volume(c.Int(0)));
        /// <summary>
        /// The Voice constructor takes no arguments, unlike Sound and Radio, which read a string at
        /// position 0.
        /// </summary>
        private readonly FunctionDelegate SV_Constructor = call<Voice>((o, c) => o.Constructor());
        private readonly FunctionDelegate SV_Speak = call<Voice>((o, c) => o.Speak(c.String(0)));
        private readonly FunctionDelegate SV_SpeakAsync = call<Voice>((o, c) => o.SpeakAsync(c.String(0)));
        private readonly FunctionDelegate SV_Volume = call<Voice>((o, c) => o.Volume(c.Int(0)));

        // Widget Document, Text and the Code kinds

        private readonly FunctionDelegate WD_Constructor = call<WidgetDocument>((o, c) => o.Constructor((Widget)c.Object(0)));
        private readonly FunctionDelegate TE_Constructor = call<Text>((o, c) => o.Constructor());
        private readonly FunctionDelegate TE_BoostMode = call<Text>((o, c) => o.BoostMode(c.Bool(0)));
        private readonly FunctionDelegate TE_Clear = call<Text>((o, c) => o.Clear());
        private readonly FunctionDelegate TE_GetContents = get<Text>(LiquidClass.String, (o, c) => o.GetContents());
        /// <summary>
        /// GetLines uses the Array collection class, which is why the binder registers an Array of
        /// String rather than a List.
        /// </summary>
        private readonly FunctionDelegate TE_GetLines = get<Text>(LiquidClass.Array, (o, c) => ToolsAndAPIHandlers.strings(c, LiquidClass.Array, o.GetLines()));
        /// <summary>
        /// Ink is set by assigning the property inside the lambda, with the colour read from
        /// argument 0 through c.Color.
        /// </summary>
        private readonly FunctionDelegate TE_Ink = call<Text>((o, c) => o.Ink = c.Color(0));
        private readonly FunctionDelegate TE_MultiLine = call<Text>((o, c) => o.MultiLine(c.Bool(0)));
        private readonly FunctionDelegate TE_SetContents = call<Text>((o, c) => o.SetContents(c.String(0)));
        private readonly FunctionDelegate TE_SetFont = call<Text>((o, c) => o.SetFont((Font)c.Object(0)));
        /// <summary>
        /// The two-argument form of strings, with index 0, reads the script Array argument back
        /// into the strings that SetLines takes; it is the reverse of the conversion in GetLines.
        /// </summary>
        private readonly FunctionDelegate TE_SetLines = call<Text>((o, c) => o.SetLines(ToolsAndAPIHandlers.strings(c, 0)));
        private readonly FunctionDelegate TE_Write = call<Text>((o, c) => o.Write(c.String(0)));
        private readonly FunctionDelegate TE_WriteLine = call<Text>((o, c) => o.WriteLine());
        private readonly FunctionDelegate TE_WriteLine_String = call<Text>((o, c) => o.WriteLine(c.String(0)));
        private readonly FunctionDelegate RT_Constructor = call<RichText>((o, c) => o.Constructor());
        /// <summary>
        /// Code, BasicCode and SqlCode each pass their bool argument 0 to their own class's
        /// Constructor, so each subclass is built by its own routine rather than by Code's.
        /// </summary>
        private readonly FunctionDelegate CD_Constructor = call<Code>((o, c) => o.Constructor(c.Bool(0)));
        private readonly FunctionDelegate CD_SyntaxHighlight = call<Code>((o, c) => o.SyntaxHighlight());
        /// <summary>
        /// The ranged form passes arguments 0 and 1 as two ints to the same C# name
        /// SyntaxHighlight; the argument count selects the C# overload.
        /// </summary>
        private readonly FunctionDelegate CD_SyntaxHighlightRange = call<Code>((o, c) => o.SyntaxHighlight(c.Int(0), c.Int(1)));
        private readonly FunctionDelegate BC_Constructor = call<BasicCode>((o, c) => o.Constructor(c.Bool(0)));
        private readonly FunctionDelegate SC_Constructor = call<SqlCode>((o, c) => o.Constructor(c.Bool(0)));
    }
}
