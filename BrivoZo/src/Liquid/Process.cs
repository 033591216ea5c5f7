/*
 * Runs one process inside the sandbox, either natively or by loading a compiled executable and
 * handing it to the sandbox's virtual machine. Loading reads the file strictly in sequence:
 * header, properties, file and string tables, alias table, code segments, data space and code
 * space. While the alias table is read, its entries bind classes, stubs, virtual methods and
 * reserved functions into the shared class pool. Run hands the process to the sandbox; Continue
 * and Update then advance it through the process control block's state, with SetState rejecting
 * some transitions. The process's streams, message queue and tables are created in init and
 * released in shutdown.
 */
using BrivoZo.Exec;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace BrivoZo.Liquid
{
    /// <summary>
    /// Several methods call RaiseError through base or through an Object-typed reference. Because
    /// this class declares its own non-override RaiseError, those calls reach the Object version
    /// and not the one declared here.
    /// </summary>
    public class Process : Object
    {
        /// <summary>
        /// Holds the scheduling state of the process plus the register-like values used while it
        /// runs. init sets Quantum to 1000, DS and ID to the object id, and SZ to 4096. SZ then
        /// sizes both stack arrays, and Update compares elapsed clock time against Quantum.
        /// </summary>
        public class ProcessControlBlock
        {
            public ProcessState State { get; set; }

            public bool IRQ { get; set; }
            public int Quantum { get; set; }
            public int Elapsed { get; set; }
            public int PC { get; set; }
            public int DS { get; set; }
            public int A0 { get; set; }
            public int A1 { get; set; }
            public SmartPointer BX { get; set; }
            public int B0 { get; set; }
            public long C0 { get; set; }
            public long C1 { get; set; }
            public double D0 { get; set; }
            public double D1 { get; set; }
            public LiquidClass SC { get; set; }
            public int SP { get; set; }
            public int BP { get; set; }
            public int SZ { get; set; }
            public int ID { get; set; }
            public int LastPC { get; set; }
        }

        /// <summary>
        /// A value type, so each push or pop on callStack copies all four fields rather than
        /// sharing one frame.
        /// </summary>
        public struct CallFrame
        {
            public int BP { get; set; }
            public int ID { get; set; }
            public int DS { get; set; }
            public int PC { get; set; }
        }

        /// <summary>
        /// Stays false for native processes and for a script whose file was missing. It becomes
        /// true only after loadProcess has run, and Next and CreateErrorReport branch on it.
        /// </summary>
        protected bool isScripted;
        protected string path;
        protected string arguments;

        protected string[] fileTable;
        protected string[] stringTable;
        protected int[] aliasTable;
        protected List<FunctionDelegate> stubs;
        /// <summary>
        /// Filled by loadDataSpaceIsObject with one flag per data-space cell, read in the same
        /// order as the cells.
        /// </summary>
        protected bool[] dataSpaceIsObject;
        protected List<CodeSegment> codeSegments;
        protected int[] codeSpace;

        /// <summary>
        /// Set by StopNow and acted on only at the start of the next Continue. Stopping is
        /// therefore deferred, never done from inside a running step.
        /// </summary>
        protected bool stopFlag;
        protected bool autoClosed;
        protected string name;
        protected bool debugMode;
        protected bool singleStep;
        protected bool takeNextStep;
        protected bool takeNextBabyStep;

        protected long clock;
        protected long startTime;
        protected long endTime;
        protected long lastClock;
        /// <summary>
        /// Clock value at the last time Tock returned true. It starts at 0, so the first Tock call
        /// compares against the start of the clock.
        /// </summary>
        protected long tock;

        /// <summary>
        /// Sized from PCB.SZ in init; stackIsObject is a parallel array of the same length.
        /// </summary>
        protected int[] stack;
        protected bool[] stackIsObject;
        protected Stack<CallFrame> callStack;

        protected Queue<Message> messageQueue;
        protected Queue<Entity> updateUnits;

        /// <summary>
        /// Absolute clock value at which a sleeping process may run again. Zero means no alarm is
        /// pending.
        /// </summary>
        protected long alarmClock;
        /// <summary>
        /// Written only by Suspend and read only by Resume, so Resume returns the process to
        /// Running or Waiting.
        /// </summary>
        protected ProcessState prevState;
        /// <summary>
        /// Written by SaveState and restored by RestoreState. This pair is independent of
        /// prevState.
        /// </summary>
        protected ProcessState saveState;

        protected CommandLine commandLine;
        protected string homeDirectory;
        protected string currentDirectory;
        protected FileManager fileManager;
        protected Stream standardInput;
        protected Stream standardOutput;
        protected Stream standardError;
        protected StringBuilder stringBuilder;

        protected ErrorCode errorCode;
        protected string errorData;
        protected int errorPC;
        /// <summary>
        /// Guards CreateErrorReport so that only one report is produced for the process, however
        /// many times it crashes afterwards.
        /// </summary>
        protected bool hasErrorReport;

        protected bool success;
        protected int exitCode;

        public bool IsScripted => isScripted;
        public string Arguments => arguments;
        public string[] FileTable => fileTable;
        public string[] StringTable => stringTable;
        public int[] AliasTable => aliasTable;
        public bool[] DataspaceIsObject => dataSpaceIsObject;
        public List<FunctionDelegate> Stubs => stubs;
        public List<CodeSegment> CodeSegments => codeSegments;
        public int[] CodeSpace => codeSpace;

        /// <summary>
        /// Reads a class name and its parent name, both looked up at scope 0 rather than in this
        /// process's scope. A parent named but not found throws. A class not found raises an error
        /// and returns LiquidClass.None, which the alias table then stores.
        /// </summary>
        private LiquidClass bindStandardClass(BinaryReader reader)
        {
            string classConstant = Reader.ReadString(reader);
            string parentName = Reader.ReadString(reader);

            // An empty parent name skips this check, so a class without a parent is accepted.
            if (parentName != "" && sandbox.ClassPool.Find(parentName, 0) == LiquidClass.None)
            {
                throw new Exception("Class not found");
            }

            LiquidClass liquidClass = sandbox.ClassPool.Find(classConstant, 0);

            if (liquidClass == LiquidClass.None)
            {
                base.RaiseError(ErrorCode.OutOfMemory, "");
                return LiquidClass.None;
            }
            else
            {
                return liquidClass;
            }
        }

        /// <summary>
        /// Reads, in order: class name, parent name, object size, property count, then a name and
        /// an is-object flag for each property. Every field must be consumed even when it is
        /// unused, or the next alias entry would be read from the wrong offset.
        /// </summary>
        private LiquidClass bindClass(BinaryReader reader)
        {
            LiquidClass parentClass = LiquidClass.None;
            string className = Reader.ReadString(reader);
            string parentName = Reader.ReadString(reader);

            if (parentName != "")
            {
                // The parent is looked up in this process's scope, unlike bindStandardClass, which
                // uses scope 0.
                parentClass = sandbox.ClassPool.Find(parentName, thisId);
            
                if (parentClass == LiquidClass.None)
                {
                    throw new Exception("Class not found");
                }
            }

            int objectSize = Reader.ReadInt(reader);

            // Create the class
            LiquidClass liquidClass = sandbox.ClassPool.New(className);

            // If the pool cannot create the class, the rest of this entry's fields stay unread.
            if (liquidClass == LiquidClass.None)
            {
                base.RaiseError(ErrorCode.OutOfMemory, "");
                return LiquidClass.None;
            }

            // Property names are read only to advance the reader. Just the is-object flags reach
            // the class pool, indexed by property position.
            int nProperties = Reader.ReadInt(reader);
            bool[] dataSpaceIsObject = new bool[nProperties];

            // Add object properties into data bank
            for (int i = 0; i < nProperties; i++)
            {
                string propertyName = Reader.ReadString(reader);
                bool isObject = Reader.ReadBool(reader);
                dataSpaceIsObject[i] = isObject;
            }

            // Bind the class
            sandbox.ClassPool.Bind(process.thisId, liquidClass, parentClass, objectSize, dataSpaceIsObject);
            return liquidClass;
        }

        /// <summary>
        /// Resolves a named stub to a standard-library delegate and appends it to stubs. The
        /// returned index is the alias value. A name that occurs twice gets two separate entries,
        /// and an unknown name throws.
        /// </summary>
        private int bindStub(BinaryReader reader)
        {
            string stub = Reader.ReadString(reader);
            FunctionDelegate function = sandbox.StandardLibrary.GetFunctionDelegate(stub);
            
            if (function == null)
            {
                throw new Exception("Stub not found");
            }

            stubs.Add(function);
            return stubs.Count - 1;
        }

        /// <summary>
        /// Parses a string of the form Class|ReturnType:name(sig), or Class|:name(sig) when there
        /// is no return type. Example: "Foo|Bar:baz(int)" gives class Foo, return type Bar, name
        /// baz and signature "(int)". The whole string is kept as stubName for the library lookup.
        /// The method then reads a mode integer and, only in mode 0, a bytecode offset.
        /// </summary>
        private int bindVirtualMethod(BinaryReader reader)
        {
            string returnTypeConstant = "";
            LiquidClass entityClass = LiquidClass.None;

            // Get entity class
            string virtualMethod = Reader.ReadString(reader);
            string stubName = virtualMethod;
            // Everything before the first '|' is the owning class, which must already exist in
            // this process's scope.
            int pos = virtualMethod.IndexOf('|');
            string className = virtualMethod.Substring(0, pos);
            LiquidClass liquidClass = sandbox.ClassPool.Find(className, thisId);
            
            if (liquidClass == LiquidClass.None)
            {
                throw new Exception("Class not found");
            }

            virtualMethod = virtualMethod.Substring(pos + 1);
            pos = virtualMethod.IndexOf(':');

            // Get return type, if it exists
            LiquidClass returnType = LiquidClass.None;

            // A ':' at position 0 means no return type, so returnType and entityClass both stay
            // LiquidClass.None.
            if (pos == 0)
            {
                virtualMethod = virtualMethod.Substring(1);
            }
            else
            {
                returnTypeConstant = virtualMethod.Substring(0, pos);
                // This Find overload yields two classes, and both are combined into the LiquidType
                // used for matching and adding the method.
                sandbox.ClassPool.Find(returnTypeConstant, out returnType, out entityClass);

                if (returnType == LiquidClass.None)
                {
                    throw new Exception("Class not found");
                }

                virtualMethod = virtualMethod.Substring(pos + 1);
            }

            // The signature keeps its parentheses. In "baz(int)", sig is "(int)" and the name is
            // "baz".
            pos = virtualMethod.IndexOf('(');
            string sig = virtualMethod.Substring(pos);
            virtualMethod = virtualMethod.Substring(0, pos);

            // 1 = Defining method and overriding
            // 0 = Only method, no defining
            int virtual_mode = Reader.ReadInt(reader);
            int methodIndex;

            // Mode 1 binds the method to a native delegate and reads no offset. Mode 0 binds it to
            // a bytecode offset, which is read in both branches. Getting this wrong desynchronises
            // every later entry in the file.
            if (virtual_mode == 1)
            {
                // Entity could already be defined by the use of a interface implementation
                // If not, create it, otherwise get the override itds
                methodIndex = sandbox.ClassPool.FindVirtualMethod(liquidClass, virtualMethod, sig, new LiquidType(returnType, entityClass));
                
                // No existing method matches name, signature and type, so a new one is added. The
                // full "Class|..." string is the stub name looked up in the standard library.
                if (methodIndex == -1)
                {
                    // Entity not defined, create it
                    FunctionDelegate function = sandbox.StandardLibrary.GetFunctionDelegate(stubName);

                    if (function == null)
                    {
                        throw new Exception("Virtual method not found");
                    }

                    methodIndex = sandbox.ClassPool.AddVirtualMethod(liquidClass, virtualMethod, sig, new LiquidType(returnType, entityClass), stubName, function);
                }
                else
                {
                    // An existing method keeps its own recorded stub name, which replaces the one
                    // parsed from the file. The method is then rebound; -1 is passed as its offset
                    // because it is native.
                    stubName = sandbox.ClassPool[liquidClass].Methods[methodIndex].Stub;
                    FunctionDelegate function = sandbox.StandardLibrary.GetFunctionDelegate(stubName);

                    if (function == null)
                    {
                        throw new Exception("Virtual method not found");
                    }

                    sandbox.ClassPool.SetVirtualMethodTarget(liquidClass, methodIndex, stubName, function);
                    sandbox.ClassPool.BindMethod(liquidClass, virtualMethod, -1);
                }
            }
            else
            {
                // Only method, no defining just overriding
                methodIndex = sandbox.ClassPool.FindVirtualMethod(liquidClass, virtualMethod, sig, new LiquidType(returnType, entityClass));

                if (methodIndex == -1)
                {
                    // The offset is read here rather than before the lookup, but both branches
                    // read it exactly once, so the stream position is the same either way.
                    int offset = Reader.ReadInt(reader);
                    methodIndex = sandbox.ClassPool.AddVirtualMethod(liquidClass, virtualMethod, sig, new LiquidType(returnType, entityClass), offset);
                }
                else
                {
                    int offset = Reader.ReadInt(reader);
                    sandbox.ClassPool.SetVirtualMethodTarget(liquidClass, methodIndex, offset);
                    sandbox.ClassPool.BindMethod(liquidClass, virtualMethod, offset);
                }
            }

            // Reached only if AddVirtualMethod itself reports -1; the alias entry then stores -1.
            if (methodIndex == -1)
            {
	            base.RaiseError(ErrorCode.OutOfMemory, "");
                return -1;
            }

            return methodIndex;
        }

        /// <summary>
        /// Uses the same Class|ReturnType:name(sig) layout as virtual methods, but always reads a
        /// trailing bytecode offset. It adds the function only when no match exists; an existing
        /// match keeps its own target, and the offset read here is discarded.
        /// </summary>
        private int bindReservedFunction(BinaryReader reader)
        {
            LiquidClass entityClass = LiquidClass.None;
            LiquidClass returnClass = LiquidClass.None;

            string reservedFunction = Reader.ReadString(reader);
            int pos = reservedFunction.IndexOf('|');

            // Get entity class
            string className = reservedFunction.Substring(0, pos);
            LiquidClass reservedFunction_class = sandbox.ClassPool.Find(className, thisId);
            if (reservedFunction_class == LiquidClass.None)
            {
                throw new Exception("Class not found");
            }

            reservedFunction = reservedFunction.Substring(pos + 1);
            pos = reservedFunction.IndexOf(':');

            if (pos == 0)
            {
                reservedFunction = reservedFunction.Substring(1);
            }
            else
            {
                string returnClass_constant = reservedFunction.Substring(0, pos);
                sandbox.ClassPool.Find(returnClass_constant, out returnClass, out entityClass);
                if (returnClass == LiquidClass.None)
                {
                    throw new Exception("Class not found");
                }
                reservedFunction = reservedFunction.Substring(pos + 1);
            }

            pos = reservedFunction.IndexOf('(');
            string sig = reservedFunction.Substring(pos);
            string reservedFunction_name = reservedFunction.Substring(0, pos);
            // Read before the lookup so the stream advances even when the function already exists.
            int offset = Reader.ReadInt(reader);

            // Bind the reserved function only if needed
            // If needed, add it to the reserved function entity
            int functionIndex = sandbox.ClassPool.FindFunction(reservedFunction_class, reservedFunction_name, sig, new LiquidType(returnClass, entityClass));
            
            if (functionIndex == -1)
            {
                functionIndex = sandbox.ClassPool.AddFunction(reservedFunction_class, reservedFunction_name, sig, new LiquidType(returnClass, entityClass), offset);
            }

            if (functionIndex == -1)
            {
                base.RaiseError(ErrorCode.OutOfMemory, "");
                return -1;
            }

            return functionIndex;
        }

        /// <summary>
        /// Expects a string whose first eight characters are "LDXv" followed by "3.00", then a cell
        /// size of 32, then a process type. The listed types read a name and a debug flag. A bad
        /// magic, version or cell size raises an error and returns, while an unlisted process type
        /// throws instead.
        /// </summary>
        private void parseHeader(BinaryReader reader)
        {
            string magic = Reader.ReadString(reader);

            if (magic.Substring(0, 4) != "LDXv")
            {
                RaiseError(ErrorCode.Denied, "File header is corrupted");
                return;
            }

            if (magic.Substring(4, 4) != "3.00")
            {
                RaiseError(ErrorCode.Denied, "Unsupported file version");
                return;
            }

            // Any value other than 32 is rejected, so only one cell width is accepted.
            int sizeOfCell = Reader.ReadInt(reader);

            if (sizeOfCell != 32)
            {
                RaiseError(ErrorCode.Denied, "Unsupported architecture");
                return;
            }

            ProcessType type = (ProcessType)Reader.ReadInt(reader);
            switch (type)
            {
                case ProcessType.App:
                case ProcessType.Console:
                case ProcessType.GLApp:
                case ProcessType.Applet:
                case ProcessType.Process:
                case ProcessType.RetroApplet:
                case ProcessType.RetroApp:
                case ProcessType.Widget:
                case ProcessType.Library:
                    // The name read here replaces the empty name set earlier by setLiquidClass.
                    name = Reader.ReadString(reader);
                    debugMode = Reader.ReadInt(reader) != 0;
                    singleStep = false;
                    takeNextStep = false;
                    takeNextBabyStep = false;
                    break;
                default:
                    throw new Exception("Unsupported process type");
            }
        }

        /// <summary>
        /// Reads a count followed by that many key/value string pairs. Keys are lower-cased, so
        /// "Title" and "title" share a slot and the later pair wins.
        /// </summary>
        private void loadProcessProperties(BinaryReader reader)
        {
            int nProperties = Reader.ReadInt(reader);

            for (; nProperties > 0; nProperties--)
            {
                string option = Reader.ReadString(reader).ToLower();
                string value = Reader.ReadString(reader);
                properties[option] = value;
            }
        }

        private void loadFileTable(BinaryReader reader)
        {
            fileTable = Reader.ReadStringArray(reader);
        }

        private void loadStringTable(BinaryReader reader)
        {
            stringTable = Reader.ReadStringArray(reader);
        }

        /// <summary>
        /// Each entry starts with a type integer and then that type's own fields. Class entries
        /// store the class handle cast to int, while the other entries store an index. Any unknown
        /// type throws, since the reader's position can no longer be trusted.
        /// </summary>
        private void loadAliasTable(BinaryReader reader)
        {
            int nAlias = Reader.ReadInt(reader);
            aliasTable = new int[nAlias];

            for (int i = 0; i < nAlias; i++)
            {
                AliasType type = (AliasType)Reader.ReadInt(reader);

                switch (type)
                {
                    case AliasType.StandardClass:
                        {
                            LiquidClass liquidClass = bindStandardClass(reader);
                            // A failed binding stores LiquidClass.None cast to int rather than
                            // skipping the slot, so alias indices keep their positions.
                            aliasTable[i] = (int)liquidClass;
                        }
                        break;
                    case AliasType.NewClass:
                        {
                            LiquidClass liquidClass = bindClass(reader);
                            aliasTable[i] = (int)liquidClass;
                        }
                        break;
                    case AliasType.Stub:
                        {
                            int index = bindStub(reader);
                            aliasTable[i] = index;
                        }
                        break;
                    case AliasType.VirtualMethod:
                        {
                            int index = bindVirtualMethod(reader);
                            aliasTable[i] = index;
                        }
                        break;
                    case AliasType.ReservedFunction:
                        {
                            int index = bindReservedFunction(reader);
                            aliasTable[i] = index;
                        }
                        break;
                    default:
                        throw new Exception("Corrupted executable");
                }
            }
        }

        /// <summary>
        /// Each segment records a file index, line, column, a start and end code position, and its
        /// source text. GetCodeSegment later maps a program counter back to these.
        /// </summary>
        private void loadCodeSegments(BinaryReader reader)
        {
            int nCodeSegments = Reader.ReadInt(reader);
            codeSegments = new List<CodeSegment>();

            for (int i = 0; i < nCodeSegments; i++)
            {
                int fileNumber = Reader.ReadInt(reader);
                int lineNumber = Reader.ReadInt(reader);
                int linePosition = Reader.ReadInt(reader);
                int startPosition = Reader.ReadInt(reader);
                int endPosition = Reader.ReadInt(reader);
                string sourceCode = Reader.ReadString(reader);

                CodeSegment codeSegment = new CodeSegment(fileNumber, lineNumber, linePosition)
                {
                    StartPosition = startPosition,
                    EndPosition = endPosition,
                    SourceCode = sourceCode
                };

                codeSegments.Add(codeSegment);
            }
        }

        /// <summary>
        /// Class names are read only to advance the stream; the flags are kept in file order and
        /// replace the field in one assignment.
        /// </summary>
        private void loadDataSpaceIsObject(BinaryReader reader)
        {
            int size = Reader.ReadInt(reader);
            bool[] dataSpaceIsObject = new bool[size];

            for (int i = 0; i < size; i++)
            {
                string className = Reader.ReadString(reader);
                bool isObject = Reader.ReadBool(reader);
                dataSpaceIsObject[i] = isObject;
            }

           this.dataSpaceIsObject = dataSpaceIsObject;
        }

        /// <summary>
        /// The read order here must match the file layout exactly, since none of the sections is
        /// tagged or sized except by its own leading count.
        /// </summary>
        private void loadProcess(string path)
        {
            using (BinaryReader reader = new BinaryReader(File.Open(path, FileMode.Open, FileAccess.Read)))
            {
                parseHeader(reader);
                // A rejected header leaves the process crashed; the rest of the file is not read.
                if (IsCrashed) return;
                // Properties go into the properties collection inherited from the base class.
                loadProcessProperties(reader);
                loadFileTable(reader);
                loadStringTable(reader);
                loadAliasTable(reader);
                loadCodeSegments(reader);

                // Read data space size
                int size = Reader.ReadInt(reader);

                // Allocate data space
                dataSpace = new int[size];

                // Load data space object flags
                loadDataSpaceIsObject(reader);

                // Read code space
                codeSpace = Reader.ReadIntArray(reader);
            }
        }

        /// <summary>
        /// Tracks objects passed to Mark and removed by Unmark. Both methods are conditional on
        /// DEBUG, so in other builds the list stays empty.
        /// </summary>
        protected List<Object> inUse = new List<Object>();

        public ProcessControlBlock PCB { get; set; }

        public List<Object> InUse => inUse;
        /// <summary>
        /// True when anything is waiting in the error stream, whether or not an error code has been
        /// raised.
        /// </summary>
        public bool HasErrors => standardError.GetLength() != 0;
        /// <summary>
        /// These predicates read PCB directly, so they must not be used before init has created it.
        /// </summary>
        public bool IsCrashed => PCB.State == ProcessState.Crashed;
        public bool IsErrorRaised => errorCode != ErrorCode.None;
        public bool IsErrorStreamBlocked => standardError.IsBlocked;
        public bool IsFinished => PCB.State == ProcessState.Finished;
        public bool IsReady => PCB.State == ProcessState.Ready;
        public bool IsRunning => PCB.State == ProcessState.Running;
        public bool IsStopped => PCB.State == ProcessState.Stopped;
        public bool IsSuspended => PCB.State == ProcessState.Suspended;
        public bool IsWaiting => PCB.State == ProcessState.Waiting;
        public bool IsYielding => PCB.State == ProcessState.Yielding;

        public string Name => name;
        public bool DebugMode => debugMode;
        public bool SingleStep { get => singleStep; set => singleStep = value; }
        public bool TakeNextStep { get => takeNextStep; set => takeNextStep = value; }
        public bool TakeNextBabyStep { get => takeNextBabyStep; set => takeNextBabyStep = value; }

        public long Clock => clock;
        public long StartTime => startTime;
        public long EndTime => endTime;
        public long LastTime { get => lastClock; set => lastClock = value; }

        public int[] Stack => stack;
        public bool[] StackIsObject => stackIsObject;
        public Stack<CallFrame> CallStack => callStack;

        public Queue<Message> MessageQueue => messageQueue;
        public Queue<Entity> UpdateUnits => updateUnits;

        public long AlarmClock { get => alarmClock; set => alarmClock = value; }

        public CommandLine CommandLine => commandLine;
        public string HomeDirectory => homeDirectory;
        public string CurrentDirectory => currentDirectory;
        public FileManager FileManager => fileManager;
        public Stream StandardInput => standardInput;
        public Stream StandardOutput => standardOutput;

        public ErrorCode ErrorCode => errorCode;
        public string ErrorData => errorData;
        public int ErrorPC => errorPC;

        public int ExitCode => exitCode;
        public ClassPool ClassPool => sandbox.ClassPool;

        /// <summary>
        /// Only passes the sandbox and id on; the process is not usable until one of the
        /// Constructor overloads has run.
        /// </summary>
        public Process(Sandbox sandbox, int id) : base(sandbox, id)
        {
        }

        public override string Inspect()
        {
            return $"Process {name}";
        }

        // Constructors
        public void Constructor(string arguments)
        {
            // Order matters: base construction, then setLiquidClass, then init. init creates the
            // PCB that every state method needs.
            Constructor();

            setLiquidClass();

            // Native process initialization
            init("", arguments, Program.LiquidBasicPath);

            // No binary executable
            isScripted = false;
        }

        /// <summary>
        /// A path without an extension gets ".ldx" appended. For example, "games/pong" resolves to
        /// the full path of "games/pong.ldx".
        /// </summary>
        public void Constructor(string path, string arguments)
        {
            if (System.IO.Path.GetExtension(path) == "")
            {
                path += ".ldx";
            }

            string fullPath = System.IO.Path.GetFullPath(path);

            // init runs before the existence check so that RaiseError has a PCB to switch into
            // Crashed.
            Constructor();
            setLiquidClass();

            // Script process initialization
            init(fullPath, arguments, System.IO.Path.GetDirectoryName(fullPath));

            // A missing file leaves the process crashed and not scripted. Only the file name, not
            // the full path, is reported.
            if (!System.IO.File.Exists(fullPath))
            {
                RaiseError(ErrorCode.FileNotFound, System.IO.Path.GetFileName(fullPath));
                return;
            }

            // A rejected header also leaves the process crashed, but isScripted is still set to
            // true afterwards.
            loadProcess(fullPath);

            // Binary executable
            isScripted = true;
        }

        /// <summary>
        /// Virtual hook called before init. This version only clears the name.
        /// </summary>
        protected virtual void setLiquidClass()
        {
            name = "";
        }

        /// <summary>
        /// Resets all run-time state. The stack arrays are sized from PCB.SZ, so 4096 cells each.
        /// It moves the fresh PCB to Ready through SetState, which also leaves startTime and
        /// endTime untouched. Finally it creates the command line, file manager and three pipes,
        /// each opened immediately.
        /// </summary>
        private void init(string fullPath, string arguments, string homeDirectory)
        {
            // Process control block initialization
            PCB = new ProcessControlBlock
            {
                Quantum = 1000,
                DS = thisId,
                SZ = 4096,
                ID = thisId
            };

            // Internal state initialization
            stopFlag = false;
            autoClosed = false;
            debugMode = false;
            singleStep = false;
            takeNextStep = false;
            takeNextBabyStep = false;

            clock = Program.AtomicClock;
            startTime = 0;
            endTime = 0;
            lastClock = 0;

            // Memory initialization
            fileTable = null;
            stringTable = null;
            aliasTable = null;
            stubs = new List<FunctionDelegate>();

            codeSegments = null;
            codeSpace = null;

            // Both arrays must stay the same length, since stackIsObject flags each stack cell.
            stack = new int[PCB.SZ];
            stackIsObject = new bool[PCB.SZ];
            callStack = new Stack<CallFrame>();

            messageQueue = new Queue<Message>();
            updateUnits = new Queue<Entity>();
            alarmClock = 0;

            stringBuilder = new StringBuilder();

            success = true;
            exitCode = 0;

            // State initialization
            SetState(ProcessState.Ready);

            // External interface initialization
            // Common to all processes
            this.path = fullPath;
            this.arguments = arguments;
            this.homeDirectory = homeDirectory;
            currentDirectory = homeDirectory;

            // Instantiate built-in entities
            commandLine = sandbox.ObjectFactory.NewCommandLine(arguments, thisId);
            // Each of these objects is created with this process's id and is later freed in
            // shutdown.
            fileManager = sandbox.ObjectFactory.NewFileManager(thisId);
            standardInput = sandbox.ObjectFactory.NewPipe(thisId);
            standardInput.Open();
            standardOutput = sandbox.ObjectFactory.NewPipe(thisId);
            standardOutput.Open();
            standardError = sandbox.ObjectFactory.NewPipe(thisId);
            standardError.Open();
        }

        /// <summary>
        /// Never overwrites Crashed, so a crash that happens between SaveState and RestoreState is
        /// kept.
        /// </summary>
        public void RestoreState()
        {
            if (PCB.State != ProcessState.Crashed)
            {
                PCB.State = saveState;
            }
        }

        /// <summary>
        /// Allowed transitions: Ready goes only to Running, Stopped or Crashed; Crashed goes only
        /// to Stopped or Crashed; Stopped goes only to Stopped; Finished goes nowhere. Other old
        /// states are unrestricted. For example, Ready to Waiting throws, while Waiting to Running
        /// passes.
        /// </summary>
        public void SetState(ProcessState state)
        {
            bool invalidTransition = false;
            ProcessState oldState = PCB.State;

            switch (oldState)
            {
                case ProcessState.Ready:
                    if (state != ProcessState.Running && state != ProcessState.Stopped && state != ProcessState.Crashed)
                        invalidTransition = true;
                    break;
                case ProcessState.Crashed:
                    if (state != ProcessState.Stopped && state != ProcessState.Crashed)
                        invalidTransition = true;
                    break;
                case ProcessState.Stopped:
                    if (state != ProcessState.Stopped)
                        invalidTransition = true;
                    break;
                case ProcessState.Finished:
                    invalidTransition = true;
                    break;
            }

            if (invalidTransition)
            {
                throw new Exception($"Bad context switch from {oldState} to {state}");
            }

            // State got switched, set times
            if (state == ProcessState.Running)
            {
                // startTime is taken from the sandbox clock, not from the process's own clock
                // field.
                startTime = sandbox.Clock;
            }
            else if (state == ProcessState.Stopped || state == ProcessState.Crashed || state == ProcessState.Finished)
            {
                endTime = sandbox.Clock;
            }

            PCB.State = state;
        }

        /// <summary>
        /// Bypasses both the transition check and the start and end timestamps.
        /// </summary>
        public void ForceState(ProcessState state)
        {
            PCB.State = state;
        }

        public void SaveState()
        {
            saveState = PCB.State;
        }

        // Process operations
        public void Continue()
        {
            // In single-step mode the process advances only when a step has been granted. Both
            // grants are cleared after one Next, so each grant yields exactly one step.
            if (singleStep && !takeNextStep && !takeNextBabyStep)
            {
                return;
            }

            clock = Program.AtomicClock;

            // The clock is refreshed before the stop check, so Sleep and Update compare against
            // this call's time.
            if (!stopFlag)
            {
                VInterrupt(liquidClass);
                Next();
                takeNextStep = false;
                takeNextBabyStep = false;

                if (IsFinished)
                {
                    endStreams();
                    return;
                }

                // Each outcome returns after its handler, so a finished process never also gets an
                // error report in the same call.
                if (IsWaiting)
                {
                    Wait();
                    return;
                }

                if (IsCrashed)
                {
                    CreateErrorReport();
                    return;
                }
            }
            else
            {
                // Stop called itself
                Stop();
            }
        }

        /// <summary>
        /// For a scripted process, runs the virtual machine on this process's id with both extra
        /// arguments set to 0. The native base version does nothing; subclasses override it.
        /// </summary>
        public virtual void Next()
        {
            if (isScripted)
            {
                sandbox.VirtualMachine.Run(thisId, 0, 0);
            }
        }

        public virtual void Wait()
        {
        }

        /// <summary>
        /// Drains the whole queue, dispatching and then freeing each message. The Free balances the
        /// reference taken in EnqueueMessage.
        /// </summary>
        public virtual void RunMessagePump()
        {
            while (messageQueue.Count != 0)
            {
                Message message = messageQueue.Dequeue();
                message.Dispatch();
                sandbox.ObjectPool.Free(message);
            }
        }

        private void endStreams()
        {
            standardInput.EndStream();
            standardOutput.EndStream();
            standardError.EndStream();
        }

        /// <summary>
        /// Scripted processes map errorPC to a code segment to report file and line. If no segment
        /// covers errorPC, the report falls back to code and data only. For example, the default
        /// errorPC of -1 matches only a segment whose range includes -1.
        /// </summary>
        public void CreateErrorReport()
        {
            if (!hasErrorReport)
            {
                if (isScripted)
                {
                    // The segment's FileNumber indexes fileTable, so it must lie within the table
                    // loaded from the same file.
                    CodeSegment codeSegment = GetCodeSegment(errorPC);

                    if (codeSegment == null)
                    {
                        sandbox.Compositor.CreateErrorReport(this, errorCode, errorData);
                    }
                    else
                    {
                        sandbox.Compositor.CreateErrorReport(this, errorCode, errorData, fileTable[codeSegment.FileNumber], codeSegment.LineNumber);
                    }
                }
                else
                {
                    sandbox.Compositor.CreateErrorReport(this, errorCode, errorData);
                }

                hasErrorReport = true;
            }
        }

        public void AppendTextFile(string path, string contents)
        {
            string fullPath = process.FileManager.GetFullPath(path);

            try
            {
                System.IO.File.AppendAllText(fullPath, contents + "\n");
            }
            catch (Exception)
            {
                ((Object)process).RaiseError(ErrorCode.Denied, "");
            }
        }

        /// <summary>
        /// Sets Running directly instead of calling SetState, which lets a crashed process resume
        /// despite the transition table.
        /// </summary>
        public void ClearError()
        {
            errorCode = ErrorCode.None;
            errorData = "";
            PCB.State = ProcessState.Running;
        }

        public virtual void Close()
        {
            autoClosed = true;
        }

        /// <summary>
        /// The queue holds its own reference to each message, so the sender may free its copy
        /// independently.
        /// </summary>
        public void EnqueueMessage(Message message)
        {
            // Increment reference counter
            sandbox.ObjectPool.Copy(message);
            messageQueue.Enqueue(message);
        }

        /// <summary>
        /// Terminates the text with '\r' only. ReadErrorStream drops '\r' characters and stops only
        /// at '\n', end of stream or a blocked stream.
        /// </summary>
        public void ErrorOut(string text)
        {
            standardError.WriteString(text);
            standardError.Write((byte)'\r');
        }

        /// <summary>
        /// Does not stop the process directly; it sends processClose to itself, which
        /// messageHandler turns into forceProcessExit and then StopNow.
        /// </summary>
        public void Exit()
        {
            SendMessage(this, "processClose", "");
        }

        /// <summary>
        /// Marks the run as unsuccessful, and the actual stop happens at the next Continue.
        /// </summary>
        public void Fail()
        {
            success = false;
            StopNow();
        }

        /// <summary>
        /// Linear scan with inclusive bounds. The first segment in load order that covers pc wins,
        /// and null is returned when none does or when no segments were loaded.
        /// </summary>
        public CodeSegment GetCodeSegment(int pc)
        {
            if (codeSegments!= null)
            {
                foreach (CodeSegment codeSegment in codeSegments)
                {
                    if (pc >= codeSegment.StartPosition && pc <= codeSegment.EndPosition)
                    {
                        return codeSegment;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// On failure, raises Denied and returns whatever was collected so far, usually an empty
        /// list.
        /// </summary>
        public List<string> GetDirectoryList(string searchPattern)
        {
            List<string> dirs = new List<string>();

            try
            {
                string[] entries = Directory.GetDirectories(currentDirectory, searchPattern);
                foreach (string entry in entries)
                {
                    string dirName = entry;
                    // Keeps only the last path component. For example, "/home/user/docs" becomes
                    // "docs".
                    int pos = dirName.LastIndexOf(Path.DirectorySeparatorChar);
                    if (pos != -1)
                    {
                        dirName = dirName.Substring(pos + 1);
                    }
                    dirs.Add(dirName);
                }
            }
            catch
            {
                base.RaiseError(ErrorCode.Denied, "");
            }

            return dirs;
        }

        public List<string> GetDirectoryList(string currentDirectory, string searchPattern)
        {
            List<string> dirs = new List<string>();

            try
            {
                string[] entries = Directory.GetDirectories(currentDirectory, searchPattern);
                foreach (string entry in entries)
                {
                    string dirName = entry;
                    int pos = dirName.LastIndexOf(Path.DirectorySeparatorChar);
                    if (pos != -1)
                    {
                        dirName = dirName.Substring(pos + 1);
                    }
                    dirs.Add(dirName);
                }
            }
            catch
            {
                base.RaiseError(ErrorCode.Denied, "");
            }

            return dirs;
        }


        /// <summary>
        /// Unlike GetDirectoryList, the names come back as returned by Directory.GetFiles,
        /// including the directory part, not stripped to bare file names.
        /// </summary>
        public List<string> GetFileList(string searchPattern)
        {
            List<string> files = new List<string>();

            try
            {
                files = Directory.GetFiles(currentDirectory, searchPattern).ToList();
            }
            catch
            {
                base.RaiseError(ErrorCode.Denied, "");
            }

            return files;
        }

        public List<string> GetFileList(string currentDirectory, string searchPattern)
        {
            List<string> files = new List<string>();

            try
            {
                files = Directory.GetFiles(currentDirectory, searchPattern).ToList();
            }
            catch
            {
                base.RaiseError(ErrorCode.Denied, "");
            }

            return files;
        }

        public virtual int GetMouseX()
        {
            return Sprockets.Input.MouseXPosition;
        }
        public virtual int GetMouseY()
        {
            return Sprockets.Input.MouseYPosition;
        }

        [Conditional("DEBUG")]
        public void Mark(Object markObject)
        {
            inUse.Add(markObject);
        }

        public virtual void Open()
        {
        }

        /// <summary>
        /// Frees the left process's output and the right process's input, then points both at one
        /// new pipe. Each side gets its own counted reference from ObjectPool.Copy. The returned
        /// pipe is owned by this process's id and is opened after both references are taken.
        /// </summary>
        public Pipe PipeTogether(Process leftProcess, Process rightProcess)
        {
            sandbox.ObjectPool.Free(leftProcess.standardOutput);
            leftProcess.standardOutput = null;

            sandbox.ObjectPool.Free(rightProcess.standardInput);
            rightProcess.standardInput = null;

            Pipe innerPipe = sandbox.ObjectFactory.NewPipe(thisId);
            leftProcess.standardOutput = sandbox.ObjectPool.Copy(innerPipe) as Pipe;
            rightProcess.standardInput = sandbox.ObjectPool.Copy(innerPipe) as Pipe;

            innerPipe.Open();
            return innerPipe;
        }

        /// <summary>
        /// Rebuilds the queue, keeping the survivors in their original order. Messages addressed to
        /// the object with the given id are freed. Messages whose own id equals it are also left
        /// out of the rebuilt queue.
        /// </summary>
        public void PurgeMessagesTo(int id)
        {
            if (messageQueue != null)
            {
                Queue<Message> keptMessages = new Queue<Message>(messageQueue.Count);

                while (messageQueue.Count != 0)
                {
                    Message message = messageQueue.Dequeue();
                    Object to = sandbox.ObjectPool[id];

                    if (message.ThisId != id)
                    {
                        if (message.To != to)
                        {
                            keptMessages.Enqueue(message);
                        }
                        else
                        {
                            sandbox.ObjectPool.Free(message);
                        }
                    }
                }

                messageQueue = keptMessages;
            }
        }

        /// <summary>
        /// Records the error and moves to Crashed through SetState, so raising an error on a
        /// Stopped or Finished process throws.
        /// </summary>
        public void RaiseError(ErrorCode errorCode, string errorData, int errorPC = -1)
        {
            this.errorCode = errorCode;
            this.errorData = errorData;
            this.errorPC = errorPC;
            SetState(ProcessState.Crashed);
        }

        public string ReadErrorStream()
        {
            stringBuilder.Clear();

            // Each character is read before IsBlocked is tested, so the character returned when
            // the stream blocks is discarded.
            for (int ch = standardError.Read(); !standardError.IsBlocked && ch != -1 && ch != '\n'; ch = standardError.Read())
            {
                if (ch != '\r')
                {
                    stringBuilder.Append((char)ch);
                }
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Path resolution goes through the file manager. A missing file raises FileNotFound with
        /// the bare file name, and any read error raises Denied. Both cases return an empty string,
        /// and successful text is passed through Util.CleanText.
        /// </summary>
        public string ReadTextFile(string path)
        {
            string fullPath = process.FileManager.GetFullPath(path);
            
            if (!System.IO.File.Exists(fullPath))
            {
                process.RaiseError(ErrorCode.FileNotFound, System.IO.Path.GetFileName(fullPath));
                return "";
            }

            string contents = "";

            try
            {
                contents = System.IO.File.ReadAllText(fullPath);
                contents = Util.CleanText(contents);
            }
            catch (Exception)
            {
                ((Object)process).RaiseError(ErrorCode.Denied, "");
                return "";
            }

            return contents;
        }

        /// <summary>
        /// Uses ForceState so the transition check is skipped. prevState is whatever Suspend last
        /// recorded.
        /// </summary>
        public void Resume()
        {
            if (!IsSuspended)
            {
                base.RaiseError(ErrorCode.Denied, "");
                return;
            }

            ForceState(prevState);
        }

        /// <summary>
        /// Only a Ready process may start; it is switched to Running before being handed to the
        /// sandbox.
        /// </summary>
        public void Run()
        {
            if (!IsReady)
            {
                base.RaiseError(ErrorCode.Denied, "");
                return;
            }

            // OS process switching to running
            SetState(ProcessState.Running);

            // Tell sandbox that there's a running process
            sandbox.Schedule(this);
        }

        /// <summary>
        /// The directory is checked after resolution, but the error reports the path exactly as the
        /// caller gave it.
        /// </summary>
        public void SetCurrentDirectory(string path)
        {
            string fullPath = fileManager.GetFullPath(path);

            if (!Directory.Exists(fullPath))
            {
                RaiseError(ErrorCode.DirectoryNotFound, path);
                return;
            }

            currentDirectory = fullPath;
        }

        public void Sleep(int time)
        {
            // Works as a two-phase call. While Running, it arms the alarm and switches to Waiting.
            // On later calls in any other state, it switches back to Running once clock reaches
            // alarmClock.
            if (IsRunning) {
                if (time < 1)
                {
                    ((Object)process).RaiseError(ErrorCode.IllegalQuantity, "");
                    return;
                }

                // The argument is in whole seconds. For example, Sleep(2) at clock 10000 sets
                // alarmClock to 12000.
                time *= 1000; // [s] to [ms]
                alarmClock = clock + time;
                SetState(ProcessState.Waiting);
            }
            else
            {
                // Test if time has been exceeded...
                if (clock >= alarmClock)
                {
                    // Clearing the alarm lets a later Sleep arm it fresh.
                    alarmClock = 0;
                    SetState(ProcessState.Running);
                }
            }
        }

        /// <summary>
        /// Crashed and Finished are left as they are. From Ready or Stopped the move to Stopped is
        /// allowed, while other states are not checked by SetState.
        /// </summary>
        public void Stop()
        {
            if (!IsCrashed && !IsFinished)
            {
                SetState(ProcessState.Stopped);
            }
        }

        /// <summary>
        /// Only sets the flag; Continue performs the stop on its next call.
        /// </summary>
        public void StopNow()
        {
            stopFlag = true;
        }

        /// <summary>
        /// Only Running or Waiting may be suspended, and the current state is saved so Resume can
        /// restore it.
        /// </summary>
        public void Suspend()
        {
            if (!IsRunning && !IsWaiting)
            {
                base.RaiseError(ErrorCode.Denied, "");
                return;
            }

            prevState = PCB.State;
            SetState(ProcessState.Suspended);
        }

        /// <summary>
        /// Toggles Running to Waiting; any other state goes to Running, which throws from Stopped
        /// or Finished and, per the table, from Crashed.
        /// </summary>
        public void Tick()
        {
            if (IsRunning)
            {
                // Keep updating
                SetState(ProcessState.Waiting);
            }
            else
            {
                SetState(ProcessState.Running);
            }
        }

        /// <summary>
        /// True once interval milliseconds have gone by since it last was.
        /// </summary>
        public bool Tock(int interval)
        {
            // The interval is scaled by 1000 before comparing with the clock. For example, Tock(5)
            // is true once clock has advanced at least 5000 since the last true result.
            if (clock - tock < interval * 1000L)
            {
                return false;
            }

            tock = clock;
            return true;
        }

        [Conditional("DEBUG")]
        public void Unmark(Object unmarkObject)
        {
            inUse.Remove(unmarkObject);
        }

        /// <summary>
        /// A Waiting process only wakes to Running here and does no work in this call. The update
        /// work happens on the next call.
        /// </summary>
        public void Update()
        {
            if (IsWaiting)
            {
                SetState(ProcessState.Running);
                return;
            }

            // Elapsed time is measured from the clock snapshot held by process, not from the
            // moment this method starts.
            long initialClock = process.Clock;

            // The queue is refilled only when Running. After a Yielding return the leftover
            // entities stay queued and are drained on the next call without refetching.
            if (IsRunning)
            {
                updateUnits.Clear();
                sandbox.ObjectTrees.GetUpdateUnits(thisId, updateUnits);
            }

            // Entities are updated in the order the object trees supplied them.
            while (updateUnits.Count != 0)
            {
                // Process update entities
                Entity entity = updateUnits.Dequeue();
                entity.VUpdate(entity.LiquidClass);

                // Stop processing this process if an exception occured
                if (process.PCB.State == ProcessState.Crashed)
                {
                    return;
                }

                // Stop processing this process
                // if quantum for this process has been exceeded
                if (Program.AtomicClock - initialClock >= process.PCB.Quantum)
                {
                    // With the default Quantum of 1000, the loop yields once the atomic clock has
                    // moved 1000 or more past the snapshot. Any entities not yet processed stay
                    // queued.
                    SetState(ProcessState.Yielding);
                    return;
                }
            }

            // Reached only after every queued entity was updated without a crash or a yield.
            SetState(ProcessState.Waiting);
        }

        /// <summary>
        /// Overwrites the whole file, unlike AppendTextFile, which adds the contents plus a
        /// newline. Any failure raises Denied.
        /// </summary>
        public void WriteTextFile(string path, string contents)
        {
            string fullPath = process.FileManager.GetFullPath(path);

            try
            {
                System.IO.File.WriteAllText(fullPath, contents);
            }
            catch (Exception)
            {
                ((Object)process).RaiseError(ErrorCode.Denied, "");
            }
        }

        // Message handlers
        public override void onKeyDown(Object from, Object to, int key)
        {
            // With Alt held, this key code asks the sandbox root to soft-kill the process instead
            // of passing the key on.
            if (Sprockets.Input.AltKey && key == 113)
            {
                sandbox.Root.SoftKill(this);
                return;
            }

            base.onKeyDown(from, to, key);
        }

        /// <summary>
        /// Only messages addressed to this process are intercepted. Everything else, including
        /// unlisted types, falls through to the base handler.
        /// </summary>
        protected override void messageHandler(Message message)
        {
            if (message.To == this)
            {
                switch (message.Type)
                {
                    // Closing runs in three message hops: close request to Exit, processClose,
                    // then forceProcessExit. Other objects get the processRemoving broadcast
                    // before the process stops.
                    case "processCloseRequest":
                        Exit();
                        return;
                    // The broadcast carries the process id formatted as a decimal string.
                    case "processClose":
                        sandbox.Root.BroadcastEvent("processRemoving", string.Format("{0}", thisId));
                        SendMessage(this, "forceProcessExit", "");
                        return;
                    case "forceProcessExit":
                        StopNow();
                        return;
                }
            }

            base.messageHandler(message);
        }

        // Shutdown sequence
        protected override void dispose()
        {
            // Flush streams
            standardInput?.Flush();
            // The null checks guard against streams already released, since shutdown frees each
            // stream and sets it to null.
            standardOutput?.Flush();
            standardError?.Flush();
            base.dispose();
        }

        /// <summary>
        /// Children are freed only when the process did not finish normally. The garbage collector
        /// runs once before the built-in objects are released and again after them. The tables are
        /// then dropped and the process is removed from the sandbox before base shutdown.
        /// </summary>
        protected override void shutdown()
        {
            if (!IsFinished)
            {
                // Kill child processes
                foreach (Process child in sandbox.GetProcesses(this))
                {
                    sandbox.ObjectPool.Free(child);
                }
            }

            // Runs before the process's own command line, file manager and pipes are freed.
            sandbox.GarbageCollector.Run();

            // Release instantiable process entities
            sandbox.ObjectPool.Free(commandLine);
            commandLine = null;

            sandbox.ObjectPool.Free(fileManager);
            fileManager = null;

            sandbox.ObjectPool.Free(standardInput);
            standardInput = null;

            sandbox.ObjectPool.Free(standardOutput);
            standardOutput = null;

            sandbox.ObjectPool.Free(standardError);
            standardError = null;

            // Runs again after those objects are freed and before the remaining fields are
            // cleared.
            sandbox.GarbageCollector.Run();

            fileTable = null;
            stringTable = null;
            aliasTable = null;
            stubs = null;
            dataSpaceIsObject = null;

            codeSegments = null;
            codeSpace = null;

            stack = null;
            stackIsObject = null;
            callStack = null;

            messageQueue = null;
            updateUnits = null;

            stringBuilder = null;
            // Removal comes after all fields are cleared and before base.shutdown.
            sandbox.RemoveProcess(this);

            base.shutdown();
        }
    }
}
