using System;
using System.Linq;
using BrivoZo.Liquid;
using Stream = BrivoZo.Liquid.Stream;
using TextWriter = BrivoZo.Liquid.TextWriter;

namespace BrivoZo.Exec
{
    /// <summary>
    /// The native routines StandardLibrary.2.cs registers, in the VM's convention, each calling
    /// the class's own method. Numbers are written as the VM's string conversions write them.
    /// </summary>
    public partial class StandardLibrary
    {
        // Text Writer

        private readonly FunctionDelegate TW_Constructor = _.make<TextWriter>((o, c) => o.Constructor((Stream)c.Object(0)));
        private readonly FunctionDelegate TW_Write_Int = _.call<TextWriter>((o, c) => o.Write(Convert.ToString(c.Int(0))));
        private readonly FunctionDelegate TW_Write_Long = _.call<TextWriter>((o, c) => o.Write(Convert.ToString(c.Long(0))));
        private readonly FunctionDelegate TW_Write_Double = _.call<TextWriter>((o, c) => o.Write(Convert.ToString(c.Double(0))));
        private readonly FunctionDelegate TW_Write_String = _.call<TextWriter>((o, c) => o.Write(c.String(0)));
        private readonly FunctionDelegate TW_WriteLine = _.call<TextWriter>((o, c) => o.WriteLine());
        private readonly FunctionDelegate TW_WriteLine_Int = _.call<TextWriter>((o, c) => o.WriteLine(Convert.ToString(c.Int(0))));
        private readonly FunctionDelegate TW_WriteLine_Long = _.call<TextWriter>((o, c) => o.WriteLine(Convert.ToString(c.Long(0))));
        private readonly FunctionDelegate TW_WriteLine_Double = _.call<TextWriter>((o, c) => o.WriteLine(Convert.ToString(c.Double(0))));
        private readonly FunctionDelegate TW_WriteLine_String = _.call<TextWriter>((o, c) => o.WriteLine(c.String(0)));

        // Delimited Text Reader

        private readonly FunctionDelegate DR_Constructor = _.make<DelimitedReader>((o, c) => o.Constructor((Stream)c.Object(0)));

        // Data

        private readonly FunctionDelegate DA_Create = _.get<Data>(LiquidClass.Bool, (o, c) => o.Create());
        private readonly FunctionDelegate DA_CreateFile = _.get<Data>(LiquidClass.Bool, (o, c) => o.CreateFile(c.String(0)));
        private readonly FunctionDelegate DA_DiscardChanges = _.call<Data>((o, c) => o.DiscardChanges());
        private readonly FunctionDelegate DA_GetPath = _.get<Data>(LiquidClass.String, (o, c) => o.Path);
        private readonly FunctionDelegate DA_OpenFile = _.get<Data>(LiquidClass.Bool, (o, c) => o.OpenFile(c.String(0)));
        private readonly FunctionDelegate DA_RenameFile = _.call<Data>((o, c) => o.RenameFile(c.String(0)));
        private readonly FunctionDelegate DA_SaveFile = _.get<Data>(LiquidClass.Bool, (o, c) => o.SaveFile());
        private readonly FunctionDelegate DA_SaveFileAs = _.get<Data>(LiquidClass.Bool, (o, c) => o.SaveFileAs(c.String(0)));

        // Database

        private readonly FunctionDelegate DB_Constructor = _.make<Database>((o, c) => o.Constructor());
        private readonly FunctionDelegate DB_Constructor_Path = _.make<Database>((o, c) => o.Constructor(c.String(0)));
        private readonly FunctionDelegate DB_ClearError = _.call<Database>((o, c) => o.ClearError());
        private readonly FunctionDelegate DB_DeleteKey = _.call<Database>((o, c) => o.DeleteKey(c.String(0), c.String(1)));
        private readonly FunctionDelegate DB_ExecuteCommand = _.get<Database>(LiquidClass.Int, (o, c) => o.ExecuteNonQuery(c.String(0)));
        private readonly FunctionDelegate DB_ExecuteReader = _.get<Database>(LiquidClass.Bool, (o, c) => o.ExecuteReader(c.String(0)));
        private readonly FunctionDelegate DB_ExecuteScalar = _.get<Database>(LiquidClass.String, (o, c) => o.ExecuteScalar(c.String(0)));
        private readonly FunctionDelegate DB_GetError = _.get<Database>(LiquidClass.String, (o, c) => o.GetError());
        private readonly FunctionDelegate DB_GetKey = _.get<Database>(LiquidClass.String, (o, c) => o.GetKey(c.String(0), c.String(1)));
        private readonly FunctionDelegate DB_GetKeySafe = _.get<Database>(LiquidClass.String, (o, c) => o.GetKeySafe(c.String(0), c.String(1)));
        private readonly FunctionDelegate DB_GetRecordsAffected = _.get<Database>(LiquidClass.Int, (o, c) => o.RecordsAffected);
        private readonly FunctionDelegate DB_GetResult = _.get<Database>(LiquidClass.String, (o, c) => o.GetResult(c.Int(0)));
        private readonly FunctionDelegate DB_GetResults = _.get<Database>(LiquidClass.String, (o, c) => o.GetResults());
        private readonly FunctionDelegate DB_GetResultsList = _.get<Database>(LiquidClass.List, (o, c) => _.strings(c, LiquidClass.List, o.GetResultsList()));
        private readonly FunctionDelegate DB_GetResultsSet = _.get<Database>(LiquidClass.HashSet, (o, c) => _.strings(c, LiquidClass.HashSet, o.GetResultsList()));
        private readonly FunctionDelegate DB_GetVersion = _.get<Database>(LiquidClass.String, (o, c) => o.GetVersion());
        private readonly FunctionDelegate DB_HasErrors = _.get<Database>(LiquidClass.Bool, (o, c) => o.HasErrors);
        private readonly FunctionDelegate DB_HasKey = _.get<Database>(LiquidClass.Bool, (o, c) => o.HasKey(c.String(0), c.String(1)));
        private readonly FunctionDelegate DB_HasRows = _.get<Database>(LiquidClass.Bool, (o, c) => o.HasRows);
        private readonly FunctionDelegate DB_InsertKey = _.get<Database>(LiquidClass.Int, (o, c) => o.InsertKey(c.String(0), c.String(1), c.String(2)));
        private readonly FunctionDelegate DB_LogToFile = _.call<Database>((o, c) => o.LogToFile(c.String(0)));
        private readonly FunctionDelegate DB_Read = _.get<Database>(LiquidClass.Bool, (o, c) => o.Read());
        private readonly FunctionDelegate DB_RunScript = _.get<Database>(LiquidClass.Int, (o, c) => o.RunScript(c.String(0)));
        private readonly FunctionDelegate DB_StopLogging = _.call<Database>((o, c) => o.StopLogging());
        private readonly FunctionDelegate DB_UpdateKey = _.get<Database>(LiquidClass.Int, (o, c) => o.UpdateKey(c.String(0), c.String(1), c.String(2)));
        private readonly FunctionDelegate DB_UpsertKey = _.get<Database>(LiquidClass.Int, (o, c) => o.UpsertKey(c.String(0), c.String(1), c.String(2)));

        // Image Generator: the class has no other way to be made, so Create makes it and gives
        // its error text ("" when the service is there)

        private readonly FunctionDelegate IG_Create = native(LiquidClass.String, c =>
        {
            var imageGenerator = (ImageGenerator)construct(c);
            imageGenerator.Constructor();
            return imageGenerator.Error;
        });

        // Font: Code and Sans are the program's own fonts, at the size its views use

        private readonly FunctionDelegate FO_Constructor = _.make<Font>((o, c) => o.Constructor(c.String(0), c.Int(1)));
        private readonly FunctionDelegate FO_Code = native(LiquidClass.Font, c => c.Sandbox.GetResourceFont("Code", 15));
        private readonly FunctionDelegate FO_Sans = native(LiquidClass.Font, c => c.Sandbox.GetResourceFont("Sans", 15));
        private readonly FunctionDelegate FO_GetFontList = native(LiquidClass.List, c => _.strings(c, LiquidClass.List, c.Sandbox.GetFontList()));
        private readonly FunctionDelegate FO_GetAscender = _.get<Font>(LiquidClass.Int, (o, c) => o.Ascender);
        private readonly FunctionDelegate FO_GetDescender = _.get<Font>(LiquidClass.Int, (o, c) => o.Descender);
        private readonly FunctionDelegate FO_GetFullHeight = _.get<Font>(LiquidClass.Int, (o, c) => o.GetFullHeight());
        private readonly FunctionDelegate FO_GetHeight = _.get<Font>(LiquidClass.Int, (o, c) => o.GetHeight());
        private readonly FunctionDelegate FO_GetName = _.get<Font>(LiquidClass.String, (o, c) => o.FontName);
        private readonly FunctionDelegate FO_GetSize = _.get<Font>(LiquidClass.Int, (o, c) => o.FontSize);
        private readonly FunctionDelegate FO_GetWidth = _.get<Font>(LiquidClass.Int, (o, c) => o.GetWidth(c.Int(0)));
        private readonly FunctionDelegate FO_StringWidth = _.get<Font>(LiquidClass.Int, (o, c) => o.GetWidth(c.String(0)));
        private readonly FunctionDelegate FO_IsAvailable = _.get<Font>(LiquidClass.Bool, (o, c) => o.IsAvailable(c.Int(0)));
        private readonly FunctionDelegate FF_Get = native(LiquidClass.Font, c => c.Sandbox.GetResourceFontFamily(c.String(0)).Get(c.Int(1), FontFamily.Style.Regular));

        // Sound, Radio and Voice

        private readonly FunctionDelegate SO_Constructor = _.make<Sound>((o, c) => o.Constructor(c.String(0)));
        private readonly FunctionDelegate SO_GetCurrentTime = _.get<Sound>(LiquidClass.Double, (o, c) => o.GetCurrentTime());
        private readonly FunctionDelegate SO_GetPath = _.get<Sound>(LiquidClass.String, (o, c) => o.Path);
        private readonly FunctionDelegate SO_GetTotalTime = _.get<Sound>(LiquidClass.Double, (o, c) => o.GetTotalTime());
        private readonly FunctionDelegate SO_Pause = _.call<Sound>((o, c) => o.Pause());
        private readonly FunctionDelegate SO_Play = _.call<Sound>((o, c) => o.Play());
        private readonly FunctionDelegate SO_Resume = _.call<Sound>((o, c) => o.Resume());
        private readonly FunctionDelegate SO_Stop = _.call<Sound>((o, c) => o.Stop());
        private readonly FunctionDelegate SO_Volume = _.call<Sound>((o, c) => o.Volume(c.Int(0)));
        private readonly FunctionDelegate SR_Constructor = _.make<Radio>((o, c) => o.Constructor(c.String(0)));
        private readonly FunctionDelegate SR_GetPosition = _.get<Radio>(LiquidClass.Long, (o, c) => o.GetPosition());
        private readonly FunctionDelegate SR_Pause = _.call<Radio>((o, c) => o.Pause());
        private readonly FunctionDelegate SR_Play = _.call<Radio>((o, c) => o.Play());
        private readonly FunctionDelegate SR_Stop = _.call<Radio>((o, c) => o.Stop());
        private readonly FunctionDelegate SR_Volume = _.call<Radio>((o, c) => o.Volume(c.Int(0)));
        private readonly FunctionDelegate SV_Constructor = _.make<Voice>((o, c) => o.Constructor());
        private readonly FunctionDelegate SV_Speak = _.call<Voice>((o, c) => o.Speak(c.String(0)));
        private readonly FunctionDelegate SV_SpeakAsync = _.call<Voice>((o, c) => o.SpeakAsync(c.String(0)));
        private readonly FunctionDelegate SV_Volume = _.call<Voice>((o, c) => o.Volume(c.Int(0)));

        // Widget Document, Text and the Code kinds

        private readonly FunctionDelegate WD_Constructor = _.make<WidgetDocument>((o, c) => o.Constructor((Widget)c.Object(0)));
        private readonly FunctionDelegate TE_Constructor = _.make<Text>((o, c) => o.Constructor());
        private readonly FunctionDelegate TE_BoostMode = _.call<Text>((o, c) => o.BoostMode(c.Bool(0)));
        private readonly FunctionDelegate TE_Clear = _.call<Text>((o, c) => o.Clear());
        private readonly FunctionDelegate TE_GetContents = _.get<Text>(LiquidClass.String, (o, c) => o.GetContents());
        private readonly FunctionDelegate TE_GetLines = _.get<Text>(LiquidClass.Array, (o, c) => _.strings(c, LiquidClass.Array, o.GetLines()));
        private readonly FunctionDelegate TE_Ink = _.call<Text>((o, c) => o.Ink = c.Color(0));
        private readonly FunctionDelegate TE_MultiLine = _.call<Text>((o, c) => o.MultiLine(c.Bool(0)));
        private readonly FunctionDelegate TE_SetContents = _.call<Text>((o, c) => o.SetContents(c.String(0)));
        private readonly FunctionDelegate TE_SetFont = _.call<Text>((o, c) => o.SetFont((Font)c.Object(0)));
        private readonly FunctionDelegate TE_SetLines = _.call<Text>((o, c) => o.SetLines(_.strings(c, 0)));
        private readonly FunctionDelegate TE_Write = _.call<Text>((o, c) => o.Write(c.String(0)));
        private readonly FunctionDelegate TE_WriteLine = _.call<Text>((o, c) => o.WriteLine());
        private readonly FunctionDelegate TE_WriteLine_String = _.call<Text>((o, c) => o.WriteLine(c.String(0)));
        private readonly FunctionDelegate RT_Constructor = _.make<RichText>((o, c) => o.Constructor());
        private readonly FunctionDelegate CD_Constructor = _.make<Code>((o, c) => o.Constructor(c.Bool(0)));
        private readonly FunctionDelegate CD_SyntaxHighlight = _.call<Code>((o, c) => o.SyntaxHighlight());
        private readonly FunctionDelegate CD_SyntaxHighlightRange = _.call<Code>((o, c) => o.SyntaxHighlight(c.Int(0), c.Int(1)));
        private readonly FunctionDelegate BC_Constructor = _.make<BasicCode>((o, c) => o.Constructor(c.Bool(0)));
        private readonly FunctionDelegate SC_Constructor = _.make<SqlCode>((o, c) => o.Constructor(c.Bool(0)));
    }
}
