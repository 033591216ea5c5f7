/*
 * Builds part of the script runtime's standard library by looking up named script classes in the
 * sandbox's class pool, giving each one a parent class, and attaching native handlers to
 * script-visible method names. Every bind method follows the same steps: Find the class by name,
 * call Extends with its parent, then make zero or more addMethod or addFunction calls. A
 * registration pairs a method name and a parameter signature string with a return class, a second
 * class argument, and a handler delegate, so a script call is routed to the matching handler.
 * Several classes get only a parent and no methods here.
 */
using LiquidCompiler;
using NAudio.CoreAudioApi;
using NAudio.Utils;
using NAudio.Wave;
using OpenAI_API;
using OpenAI_API.Chat;
using OpenAI_API.Images;
using OpenAI_API.Models;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Input;
using OpenTK.Platform;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Media;
using System.Security;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Speech;
using System.Speech.Synthesis;
using System.Windows.Forms;

namespace BrivoZo.Exec
{
    public partial class StandardLibrary
    {
        #region Text Writer

        /// <summary>
        /// Exposes text writing over a stream: the constructor takes a Stream, and Write and
        /// WriteLine accept int, long, double or string.
        /// </summary>
        private void bindTextWriter()
        {
            // The lookup must come first, because every later registration in this method targets
            // the class object it returns.
            var liquidClass = this.sandbox.ClassPool.Find("TextWriter", 0);
            // TextWriter's parent is the root Object class, as it is for most classes in this
            // document; only the document classes further down use other parents.
            this.sandbox.ClassPool.Extends(liquidClass, LiquidClass.Object);
            // Return class None marks a method that gives nothing back; the second class argument
            // is None everywhere except where the return is a List, HashSet or Array.
            this.addMethod(liquidClass, "Constructor", "(Stream)", LiquidClass.None, LiquidClass.None, this.TW_Constructor);
            // The same name is registered once per parameter signature, each pointing at its own
            // handler, so the signature string is the only thing that separates these four
            // overloads.
            this.addMethod(liquidClass, "Write", "(int)", LiquidClass.None, LiquidClass.None, this.TW_Write_Int);
            this.addMethod(liquidClass, "Write", "(long)", LiquidClass.None, LiquidClass.None, this.TW_Write_Long);
            this.addMethod(liquidClass, "Write", "(double)", LiquidClass.None, LiquidClass.None, this.TW_Write_Double);
            this.addMethod(liquidClass, "Write", "(string)", LiquidClass.None, LiquidClass.None, this.TW_Write_String);
            // WriteLine has a parameterless overload besides the four typed ones, so there are
            // five WriteLine registrations against four for Write.
            this.addMethod(liquidClass, "WriteLine", "()", LiquidClass.None, LiquidClass.None, this.TW_WriteLine);
            this.addMethod(liquidClass, "WriteLine", "(int)", LiquidClass.None, LiquidClass.None, this.TW_WriteLine_Int);
            this.addMethod(liquidClass, "WriteLine", "(long)", LiquidClass.None, LiquidClass.None, this.TW_WriteLine_Long);
            this.addMethod(liquidClass, "WriteLine", "(double)", LiquidClass.None, LiquidClass.None, this.TW_WriteLine_Double);
            this.addMethod(liquidClass, "WriteLine", "(string)", LiquidClass.None, LiquidClass.None, this.TW_WriteLine_String);
        }

        #endregion
        #region Delimited Text Reader

        /// <summary>
        /// DelimitedReader gets only a constructor taking a Stream; no reading methods are
        /// registered for it in this method.
        /// </summary>
        private void bindDelimitedReader()
        {
            var liquidClass = this.sandbox.ClassPool.Find("DelimitedReader", 0);
            this.sandbox.ClassPool.Extends(liquidClass, LiquidClass.Object);
            this.addMethod(liquidClass, "Constructor", "(Stream)", LiquidClass.None, LiquidClass.None, this.DR_Constructor);
        }

        #endregion
        #region Data 

        /// <summary>
        /// Data is the parent of Document, so the file methods registered here sit at the top of
        /// the Document, Text, RichText and Code chain.
        /// </summary>
        private void bindData()
        {
            var liquidClass = this.sandbox.ClassPool.Find("Data", 0);
            this.sandbox.ClassPool.Extends(liquidClass, LiquidClass.Object);
            // Create, CreateFile, OpenFile, SaveFile and SaveFileAs each report a Bool result to
            // the script, while DiscardChanges and RenameFile return nothing.
            this.addMethod(liquidClass, "Create", "()", LiquidClass.Bool, LiquidClass.None, this.DA_Create);
            this.addMethod(liquidClass, "CreateFile", "(string)", LiquidClass.Bool, LiquidClass.None, this.DA_CreateFile);
            this.addMethod(liquidClass, "DiscardChanges", "()", LiquidClass.None, LiquidClass.None, this.DA_DiscardChanges);
            this.addMethod(liquidClass, "GetPath", "()", LiquidClass.String, LiquidClass.None, this.DA_GetPath);
            this.addMethod(liquidClass, "OpenFile", "(string)", LiquidClass.Bool, LiquidClass.None, this.DA_OpenFile);
            // RenameFile takes the new name as a string, and GetPath above returns the path as a
            // string.
            this.addMethod(liquidClass, "RenameFile", "(string)", LiquidClass.None, LiquidClass.None, this.DA_RenameFile);
            this.addMethod(liquidClass, "SaveFile", "()", LiquidClass.Bool, LiquidClass.None, this.DA_SaveFile);
            this.addMethod(liquidClass, "SaveFileAs", "(string)", LiquidClass.Bool, LiquidClass.None, this.DA_SaveFileAs);
        }

        #endregion
        #region Database

        /// <summary>
        /// Database has two constructors, one taking no arguments and one taking a path string,
        /// each with its own handler.
        /// </summary>
        private void bindDatabase()
        {
            var liquidClass = this.sandbox.ClassPool.Find("Database", 0);
            this.sandbox.ClassPool.Extends(liquidClass, LiquidClass.Object);
            this.addMethod(liquidClass, "Constructor", "()", LiquidClass.None, LiquidClass.None, this.DB_Constructor);
            this.addMethod(liquidClass, "Constructor", "(string)", LiquidClass.None, LiquidClass.None, this.DB_Constructor_Path);
            // ClearError, GetError and HasErrors are registered next to each other and, by name,
            // relate to an error value kept on the database object; the handlers themselves are
            // not shown here.
            this.addMethod(liquidClass, "ClearError", "()", LiquidClass.None, LiquidClass.None, this.DB_ClearError);
            // The key methods take two strings for lookup and removal (DeleteKey, GetKey,
            // GetKeySafe, HasKey) and three strings for writing (InsertKey, UpdateKey, UpsertKey),
            // and all three writers return an Int.
            this.addMethod(liquidClass, "DeleteKey", "(string,string)", LiquidClass.None, LiquidClass.None, this.DB_DeleteKey);
            // Three execution forms are registered with different return classes: ExecuteCommand
            // gives an Int, ExecuteReader a Bool and ExecuteScalar a String.
            this.addMethod(liquidClass, "ExecuteCommand", "(string)", LiquidClass.Int, LiquidClass.None, this.DB_ExecuteCommand);
            this.addMethod(liquidClass, "ExecuteReader", "(string)", LiquidClass.Bool, LiquidClass.None, this.DB_ExecuteReader);
            this.addMethod(liquidClass, "ExecuteScalar", "(string)", LiquidClass.String, LiquidClass.None, this.DB_ExecuteScalar);
            this.addMethod(liquidClass, "GetError", "()", LiquidClass.String, LiquidClass.None, this.DB_GetError);
            this.addMethod(liquidClass, "GetKey", "(string,string)", LiquidClass.String, LiquidClass.None, this.DB_GetKey);
            this.addMethod(liquidClass, "GetKeySafe", "(string,string)", LiquidClass.String, LiquidClass.None, this.DB_GetKeySafe);
            this.addMethod(liquidClass, "GetRecordsAffected", "()", LiquidClass.Int, LiquidClass.None, this.DB_GetRecordsAffected);
            // Results can be fetched one column at a time with an int index, as a single string,
            // as a List of strings or as a HashSet of strings.
            this.addMethod(liquidClass, "GetResult", "(int)", LiquidClass.String, LiquidClass.None, this.DB_GetResult);
            this.addMethod(liquidClass, "GetResults", "()", LiquidClass.String, LiquidClass.None, this.DB_GetResults);
            // Here the second class argument is String, which pairs with the List return class;
            // GetResultsSet does the same with HashSet.
            this.addMethod(liquidClass, "GetResultsList", "()", LiquidClass.List, LiquidClass.String, this.DB_GetResultsList);
            this.addMethod(liquidClass, "GetResultsSet", "()", LiquidClass.HashSet, LiquidClass.String, this.DB_GetResultsSet);
            this.addMethod(liquidClass, "GetVersion", "()", LiquidClass.String, LiquidClass.None, this.DB_GetVersion);
            this.addMethod(liquidClass, "HasErrors", "()", LiquidClass.Bool, LiquidClass.None, this.DB_HasErrors);
            this.addMethod(liquidClass, "HasKey", "(string,string)", LiquidClass.Bool, LiquidClass.None, this.DB_HasKey);
            this.addMethod(liquidClass, "HasRows", "()", LiquidClass.Bool, LiquidClass.None, this.DB_HasRows);
            this.addMethod(liquidClass, "InsertKey", "(string,string,string)", LiquidClass.Int, LiquidClass.None, this.DB_InsertKey);
            // LogToFile takes a file path string, and StopLogging is registered as its
            // parameterless counterpart.
            this.addMethod(liquidClass, "LogToFile", "(string)", LiquidClass.None, LiquidClass.None, this.DB_LogToFile);
            this.addMethod(liquidClass, "Read", "()", LiquidClass.Bool, LiquidClass.None, this.DB_Read);
            // RunScript takes a single string and returns an Int, the same shape as ExecuteCommand
            // but with its own handler.
            this.addMethod(liquidClass, "RunScript", "(string)", LiquidClass.Int, LiquidClass.None, this.DB_RunScript);
            this.addMethod(liquidClass, "StopLogging", "()", LiquidClass.None, LiquidClass.None, this.DB_StopLogging);
            this.addMethod(liquidClass, "UpdateKey", "(string,string,string)", LiquidClass.Int, LiquidClass.None, this.DB_UpdateKey);
            this.addMethod(liquidClass, "UpsertKey", "(string,string,string)", LiquidClass.Int, LiquidClass.None, this.DB_UpsertKey);
        }

        #endregion
        #region Data Row

        /// <summary>
        /// DataRow and DataTable are registered with Object as parent and no methods.
        /// </summary>
        private void bindDataRow()
        {
            var liquidClass = this.sandbox.ClassPool.Find("DataRow", 0);
            this.sandbox.ClassPool.Extends(liquidClass, LiquidClass.Object);
        }

        #endregion
        #region Data Table

        private void bindDataTable()
        {
            var liquidClass = this.sandbox.ClassPool.Find("DataTable", 0);
            this.sandbox.ClassPool.Extends(liquidClass, LiquidClass.Object);
        }

        #endregion

        #region Machine_Learning

        /// <summary>
        /// Each machine-learning class from here to PredictionEngine gets only its Object parent in
        /// this method; no script methods are attached to them.
        /// </summary>
        private void bindMachineLearning()
        {
            var liquidClass = this.sandbox.ClassPool.Find("MachineLearning", 0);
            this.sandbox.ClassPool.Extends(liquidClass, LiquidClass.Object);
        }

        private void bindInputData()
        {
            var liquidClass = this.sandbox.ClassPool.Find("InputData", 0);
            this.sandbox.ClassPool.Extends(liquidClass, LiquidClass.Object);
        }

        private void bindEstimator()
        {
            var liquidClass = this.sandbox.ClassPool.Find("Estimator", 0);
            this.sandbox.ClassPool.Extends(liquidClass, LiquidClass.Object);
        }

        private void bindTransformer()
        {
            var liquidClass = this.sandbox.ClassPool.Find("Transformer", 0);
            this.sandbox.ClassPool.Extends(liquidClass, LiquidClass.Object);
        }

        private void bindPredictionEngine()
        {
            var liquidClass = this.sandbox.ClassPool.Find("PredictionEngine", 0);
            this.sandbox.ClassPool.Extends(liquidClass, LiquidClass.Object);
        }

        #endregion
        #region OpenAI_Chat

        /// <summary>
        /// Chat receives a parent class and no methods.
        /// </summary>
        private void bindChat()
        {
            var liquidClass = this.sandbox.ClassPool.Find("Chat", 0);
            this.sandbox.ClassPool.Extends(liquidClass, LiquidClass.Object);
        }

        #endregion
        #region OpenAI_Image_Generator

        /// <summary>
        /// ImageGenerator exposes one method, Create, which takes no arguments and returns a
        /// String.
        /// </summary>
        private void bindImageGenerator()
        {
            var liquidClass = this.sandbox.ClassPool.Find("ImageGenerator", 0);
            this.sandbox.ClassPool.Extends(liquidClass, LiquidClass.Object);
            this.addMethod(liquidClass, "Create", "()", LiquidClass.String, LiquidClass.None, this.IG_Create);
        }

        #endregion
        #region Font

        /// <summary>
        /// Font mixes addMethod for per-instance queries with addFunction for Code, Sans and
        /// GetFontList, which are called on the class name rather than on a font built by the
        /// constructor.
        /// </summary>
        private void bindFont()
        {
            var liquidClass = this.sandbox.ClassPool.Find("Font", 0);
            this.sandbox.ClassPool.Extends(liquidClass, LiquidClass.Object);
            // The constructor takes a font name string and an int size.
            this.addMethod(liquidClass, "Constructor", "(string,int)", LiquidClass.None, LiquidClass.None, this.FO_Constructor);
            // Code and Sans are registered with an empty signature string, whereas GetFontList
            // uses "()"; both give back a Font.
            this.addFunction(liquidClass, "Code", "", LiquidClass.Font, LiquidClass.None, this.FO_Code);
            this.addFunction(liquidClass, "Sans", "", LiquidClass.Font, LiquidClass.None, this.FO_Sans);
            // GetFontList returns a List whose second class argument is String.
            this.addFunction(liquidClass, "GetFontList", "()", LiquidClass.List, LiquidClass.String, this.FO_GetFontList);
            this.addMethod(liquidClass, "GetAscender", "()", LiquidClass.Int, LiquidClass.None, this.FO_GetAscender);
            this.addMethod(liquidClass, "GetDescender", "()", LiquidClass.Int, LiquidClass.None, this.FO_GetDescender);
            this.addMethod(liquidClass, "GetFullHeight", "()", LiquidClass.Int, LiquidClass.None, this.FO_GetFullHeight);
            this.addMethod(liquidClass, "GetHeight", "()", LiquidClass.Int, LiquidClass.None, this.FO_GetHeight);
            this.addMethod(liquidClass, "GetName", "()", LiquidClass.String, LiquidClass.None, this.FO_GetName);
            this.addMethod(liquidClass, "GetSize", "()", LiquidClass.Int, LiquidClass.None, this.FO_GetSize);
            // GetWidth is overloaded: the int form goes to FO_GetWidth and the string form to a
            // separate handler, FO_StringWidth.
            this.addMethod(liquidClass, "GetWidth", "(int)", LiquidClass.Int, LiquidClass.None, this.FO_GetWidth);
            this.addMethod(liquidClass, "GetWidth", "(string)", LiquidClass.Int, LiquidClass.None, this.FO_StringWidth);
            // IsAvailable takes an int and returns a Bool.
            this.addMethod(liquidClass, "IsAvailable", "(int)", LiquidClass.Bool, LiquidClass.None, this.FO_IsAvailable);
        }

        /// <summary>
        /// FontFamily has no constructor here; its only entry is the Get function taking a string
        /// and an int and returning a Font.
        /// </summary>
        private void bindFontFamily()
        {
            var liquidClass = this.sandbox.ClassPool.Find("FontFamily", 0);
            this.sandbox.ClassPool.Extends(liquidClass, LiquidClass.Object);
            this.addFunction(liquidClass, "Get", "(string,int)", LiquidClass.Font, LiquidClass.None, this.FF_Get);
        }

        #endregion
        #region Sound

        /// <summary>
        /// Sound is built from a string and supports Play, Pause, Resume, Stop and an int Volume.
        /// </summary>
        private void bindSound()
        {
            var liquidClass = this.sandbox.ClassPool.Find("Sound", 0);
            this.sandbox.ClassPool.Extends(liquidClass, LiquidClass.Object);
            this.addMethod(liquidClass, "Constructor", "(string)", LiquidClass.None, LiquidClass.None, this.SO_Constructor);
            // Current and total time are both returned as Double, unlike Radio, whose position
            // comes back as a Long.
            this.addMethod(liquidClass, "GetCurrentTime", "()", LiquidClass.Double, LiquidClass.None, this.SO_GetCurrentTime);
            this.addMethod(liquidClass, "GetPath", "()", LiquidClass.String, LiquidClass.None, this.SO_GetPath);
            this.addMethod(liquidClass, "GetTotalTime", "()", LiquidClass.Double, LiquidClass.None, this.SO_GetTotalTime);
            this.addMethod(liquidClass, "Pause", "()", LiquidClass.None, LiquidClass.None, this.SO_Pause);
            this.addMethod(liquidClass, "Play", "()", LiquidClass.None, LiquidClass.None, this.SO_Play);
            this.addMethod(liquidClass, "Resume", "()", LiquidClass.None, LiquidClass.None, this.SO_Resume);
            this.addMethod(liquidClass, "Stop", "()", LiquidClass.None, LiquidClass.None, this.SO_Stop);
            this.addMethod(liquidClass, "Volume", "(int)", LiquidClass.None, LiquidClass.None, this.SO_Volume);
        }

        #endregion
        #region Radio

        /// <summary>
        /// Radio is built from a string like Sound, but has no Resume method and reports progress
        /// through GetPosition rather than time methods.
        /// </summary>
        private void bindRadio()
        {
            var liquidClass = this.sandbox.ClassPool.Find("Radio", 0);
            this.sandbox.ClassPool.Extends(liquidClass, LiquidClass.Object);
            this.addMethod(liquidClass, "Constructor", "(string)", LiquidClass.None, LiquidClass.None, this.SR_Constructor);
            this.addMethod(liquidClass, "GetPosition", "()", LiquidClass.Long, LiquidClass.None, this.SR_GetPosition);
            this.addMethod(liquidClass, "Pause", "()", LiquidClass.None, LiquidClass.None, this.SR_Pause);
            this.addMethod(liquidClass, "Play", "()", LiquidClass.None, LiquidClass.None, this.SR_Play);
            this.addMethod(liquidClass, "Stop", "()", LiquidClass.None, LiquidClass.None, this.SR_Stop);
            this.addMethod(liquidClass, "Volume", "(int)", LiquidClass.None, LiquidClass.None, this.SR_Volume);
        }

        #endregion
        #region Voice

        /// <summary>
        /// Voice has a parameterless constructor, blocking and async speak methods that each take a
        /// string, and an int Volume.
        /// </summary>
        private void bindVoice()
        {
            var liquidClass = this.sandbox.ClassPool.Find("Voice", 0);
            this.sandbox.ClassPool.Extends(liquidClass, LiquidClass.Object);
            this.addMethod(liquidClass, "Constructor", "()", LiquidClass.None, LiquidClass.None, this.SV_Constructor);
            this.addMethod(liquidClass, "Speak", "(string)", LiquidClass.None, LiquidClass.None, this.SV_Speak);
            this.addMethod(liquidClass, "SpeakAsync", "(string)", LiquidClass.None, LiquidClass.None, this.SV_SpeakAsync);
            this.addMethod(liquidClass, "Volume", "(int)", LiquidClass.None, LiquidClass.None, this.SV_Volume);
        }

        #endregion
        #region UI

        #region Document

        /// <summary>
        /// Document's parent is Data rather than Object, so it sits between Data's file methods and
        /// the editable document classes below.
        /// </summary>
        private void bindDocument()
        {
            var liquidClass = this.sandbox.ClassPool.Find("Document", 0);
            this.sandbox.ClassPool.Extends(liquidClass, LiquidClass.Data);
        }

        #endregion
        #region Widget Document

        /// <summary>
        /// WidgetDocument extends Document and is built from a Widget, the only constructor in this
        /// document that takes a widget argument.
        /// </summary>
        private void bindWidgetDocument()
        {
            var liquidClass = this.sandbox.ClassPool.Find("WidgetDocument", 0);
            this.sandbox.ClassPool.Extends(liquidClass, LiquidClass.Document);
            this.addMethod(liquidClass, "Constructor", "(Widget)", LiquidClass.None, LiquidClass.None, this.WD_Constructor);
        }

        #endregion
        #region Undo Manager

        /// <summary>
        /// UndoManager gets only its Object parent.
        /// </summary>
        private void bindUndoManager()
        {
            var liquidClass = this.sandbox.ClassPool.Find("UndoManager", 0);
            this.sandbox.ClassPool.Extends(liquidClass, LiquidClass.Object);
        }

        #endregion
        #region Text

        /// <summary>
        /// Text extends Document, and RichText and Code in turn extend Text, so registrations made
        /// here are the base for those subclasses.
        /// </summary>
        private void bindText()
        {
            var liquidClass = this.sandbox.ClassPool.Find("Text", 0);
            this.sandbox.ClassPool.Extends(liquidClass, LiquidClass.Document);
            this.addMethod(liquidClass, "Constructor", "()", LiquidClass.None, LiquidClass.None, this.TE_Constructor);
            // BoostMode and MultiLine each take a bool and return nothing.
            this.addMethod(liquidClass, "BoostMode", "(bool)", LiquidClass.None, LiquidClass.None, this.TE_BoostMode);
            this.addMethod(liquidClass, "Clear", "()", LiquidClass.None, LiquidClass.None, this.TE_Clear);
            this.addMethod(liquidClass, "GetContents", "()", LiquidClass.String, LiquidClass.None, this.TE_GetContents);
            // GetLines returns an Array whose element class is String, and SetLines takes the
            // matching Array<string> written directly in its signature string.
            this.addMethod(liquidClass, "GetLines", "()", LiquidClass.Array, LiquidClass.String, this.TE_GetLines);
            // Ink's signature spells its parameter type as lowercase color.
            this.addMethod(liquidClass, "Ink", "(color)", LiquidClass.None, LiquidClass.None, this.TE_Ink);
            this.addMethod(liquidClass, "MultiLine", "(bool)", LiquidClass.None, LiquidClass.None, this.TE_MultiLine);
            this.addMethod(liquidClass, "SetContents", "(string)", LiquidClass.None, LiquidClass.None, this.TE_SetContents);
            this.addMethod(liquidClass, "SetFont", "(Font)", LiquidClass.None, LiquidClass.None, this.TE_SetFont);
            this.addMethod(liquidClass, "SetLines", "(Array<string>)", LiquidClass.None, LiquidClass.None, this.TE_SetLines);
            // Write takes a string only; WriteLine has both a parameterless and a string overload.
            this.addMethod(liquidClass, "Write", "(string)", LiquidClass.None, LiquidClass.None, this.TE_Write);
            this.addMethod(liquidClass, "WriteLine", "()", LiquidClass.None, LiquidClass.None, this.TE_WriteLine);
            this.addMethod(liquidClass, "WriteLine", "(string)", LiquidClass.None, LiquidClass.None, this.TE_WriteLine_String);
        }

        #endregion
        #region Rich Text

        /// <summary>
        /// RichText adds just its own parameterless constructor on top of Text.
        /// </summary>
        private void bindRichText()
        {
            var liquidClass = this.sandbox.ClassPool.Find("RichText", 0);
            this.sandbox.ClassPool.Extends(liquidClass, LiquidClass.Text);
            this.addMethod(liquidClass, "Constructor", "()", LiquidClass.None, LiquidClass.None, this.RT_Constructor);
        }

        #endregion
        #region Code

        /// <summary>
        /// Code extends Text and is constructed with a bool; BasicCode and SqlCode below extend
        /// Code and each register their own bool constructor.
        /// </summary>
        private void bindCode()
        {
            var liquidClass = this.sandbox.ClassPool.Find("Code", 0);
            this.sandbox.ClassPool.Extends(liquidClass, LiquidClass.Text);
            this.addMethod(liquidClass, "Constructor", "(bool)", LiquidClass.None, LiquidClass.None, this.CD_Constructor);
            // SyntaxHighlight is overloaded: the parameterless form and the (int,int) form go to
            // separate handlers, the second named for a range.
            this.addMethod(liquidClass, "SyntaxHighlight", "()", LiquidClass.None, LiquidClass.None, this.CD_SyntaxHighlight);
            this.addMethod(liquidClass, "SyntaxHighlight", "(int,int)", LiquidClass.None, LiquidClass.None, this.CD_SyntaxHighlightRange);
        }

        /// <summary>
        /// BasicCode registers only a bool constructor, bound to its own handler instead of Code's.
        /// </summary>
        private void bindBasicCode()
        {
            var liquidClass = this.sandbox.ClassPool.Find("BasicCode", 0);
            this.sandbox.ClassPool.Extends(liquidClass, LiquidClass.Code);
            this.addMethod(liquidClass, "Constructor", "(bool)", LiquidClass.None, LiquidClass.None, this.BC_Constructor);
        }

        /// <summary>
        /// SqlCode follows the same shape as BasicCode, with a bool constructor bound to its own
        /// handler.
        /// </summary>
        private void bindSqlCode()
        {
            var liquidClass = this.sandbox.ClassPool.Find("SqlCode", 0);
            this.sandbox.ClassPool.Extends(liquidClass, LiquidClass.Code);
            this.addMethod(liquidClass, "Constructor", "(bool)", LiquidClass.None, LiquidClass.None, this.SC_Constructor);
        }

        #endregion

        #region Syntax_Highlighter

        /// <summary>
        /// SyntaxHighlighter is registered with Object as parent and no methods.
        /// </summary>
        private void bindSyntaxHighlighter()
        {
            var liquidClass = this.sandbox.ClassPool.Find("SyntaxHighlighter", 0);
            this.sandbox.ClassPool.Extends(liquidClass, LiquidClass.Object);
        }

        #endregion
    }

    #endregion
}
