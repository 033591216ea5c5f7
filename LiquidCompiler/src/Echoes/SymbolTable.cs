/*
 * Keeps the compiler's symbols (constants, classes, fields, methods and functions) in five lists
 * and answers lookups on them by class tag, function tag, name, parameter signature and return
 * type. Entries are numbered by list position starting at 1: Find methods return that number or 0
 * when nothing matches, and Get methods taking an int subtract 1 to index back in, while AddClass
 * hands out a class's number as its LiquidClass value. Field lifetime follows the compiler's
 * ScopeDepth, which BeginScope and EndScope raise and lower, and Extends copies a base class's
 * visible members under the derived class's tag. MatchMethod and MatchFunction resolve calls by
 * retrying findMatch with ever looser numeric conversions and then class inheritance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;


namespace LiquidCompiler.Echoes
{
	public class SymbolTable
	{
		/// <summary>
		/// Supplies the ScopeDepth counter, which is stamped on every new field and read when
		/// scopes close.
		/// </summary>
		private Compiler compiler;

		private List<Constant> constants = new List<Constant>();
		private List<Class> classes = new List<Class>();
		private List<Field> fields = new List<Field>();
		private List<Method> methods = new List<Method>();
		private List<Function> functions = new List<Function>();

		/// <summary>
		/// Returns the live list itself, so a caller that adds or removes items changes the table
		/// and shifts the numbers Find methods give out.
		/// </summary>
		public List<Field> Fields => fields;

		public List<Method> Methods => methods;

		
		public SymbolTable(Compiler compiler)
		{
			this.compiler = compiler;
		}

		/// <summary>
		/// Empties all five lists but leaves the compiler's ScopeDepth as it is.
		/// </summary>
		public void Clear()
		{
			constants.Clear();
			classes.Clear();
			fields.Clear();
			methods.Clear();
			functions.Clear();
		}

		public void BeginScope()
		{
			compiler.ScopeDepth++;
		}

		/// <summary>
		/// Fields are removed before the depth drops, so only those added at the inner depth go.
		/// For example, at depth 1 BeginScope makes it 2, a field added then is stamped 2, and
		/// EndScope removes it and returns to depth 1.
		/// </summary>
		public void EndScope()
		{
			RemoveOutOfScopeFields();
			compiler.ScopeDepth--;
		}

		public void WriteSymbolTableToDisk(string filename)
		{
			writeSymbolTableToDisk(filename);
		}

		/// <summary>
		/// The int overload stores 0 in Double and the double overload stores 0 in Int, so a
		/// constant carries exactly one meaningful value.
		/// </summary>
		public Constant AddConstant(string classTag, string functionTag, string tag, LiquidClass liquidClass, int value)
		{
			Constant constant = new Constant { ClassTag = classTag, FunctionTag = functionTag, Tag = tag, LiquidClass = liquidClass, Int = value, Double = 0 };
			constants.Add(constant);

			return constant;
        }

		public Constant AddConstant(string classTag, string functionTag, string tag, LiquidClass liquidClass, double value)
		{
			Constant constant = new Constant { ClassTag = classTag, FunctionTag = functionTag, Tag = tag, LiquidClass = liquidClass, Int = 0, Double = value };
			constants.Add(constant);

			return constant;
		}

		/// <summary>
		/// Takes the 1-based number that FindConstant returns; 0 or a number past the end throws.
		/// </summary>
		public Constant GetConstant(int index)
		{
			return constants[index - 1];
		}

		public Constant GetConstant(string classTag, string functionTag, string tag)
		{
			return constants.FirstOrDefault(x => x.ClassTag == classTag && x.FunctionTag == functionTag && x.Tag == tag);
		}

		/// <summary>
		/// Returns the position of the first match plus one, so 0 always means not found.
		/// </summary>
		public int FindConstant(string classTag, string functionTag, string tag)
		{
			for (int i = 0; i < constants.Count; i++)
			{
				if (constants[i].ClassTag == classTag && constants[i].FunctionTag == functionTag && constants[i].Tag == tag)
				{
					return i + 1;
				}
			}

			return 0;
		}

		/// <summary>
		/// The returned value is the class's 1-based position in the list, so GetClass and the
		/// other index lookups find it again at that value minus 1.
		/// </summary>
		public LiquidClass AddClass(int processId, string tag, LiquidClass baseLiquidClass, bool isAbstract, bool isFinal, int memoryRequired)
		{
			Class klass = new Class
			{
				ProcessId = processId,
				Tag = tag,
				BaseLiquidClass = baseLiquidClass,
				IsAbstract = isAbstract,
				IsFinal = isFinal,
				MemoryRequired = memoryRequired,
				Used = false
			};
			classes.Add(klass);

			return (LiquidClass)classes.Count;
		}

		/// <summary>
		/// Marks the class and every ancestor as used, walking BaseLiquidClass until it reaches
		/// None or a class that is not custom.
		/// </summary>
		public void ClassInUse(LiquidClass liquidClass)
		{
			while (liquidClass != LiquidClass.None)
			{
				if (IsCustomType(liquidClass) == false)
				{
					return;
				}

				classes[(int)liquidClass - 1].Used = true;

				liquidClass = GetClass(liquidClass).BaseLiquidClass;
			}
		}

		public bool IsBuiltInType(LiquidClass liquidClass)
		{
			return (int)liquidClass < 0;
		}

		public bool IsPredefinedType(LiquidClass liquidClass)
		{
			// The largest declared LiquidClass value splits the number range: 1 up to it are
			// predefined types, anything above is custom, and negatives count as built-in.
			int max = Enum.GetValues(typeof(LiquidClass)).Cast<int>().Max();

			return ((int)liquidClass > 0 && (int)liquidClass <= max);
		}

		public bool IsCustomType(LiquidClass liquidClass)
		{
			int max = Enum.GetValues(typeof(LiquidClass)).Cast<int>().Max();

			return ((int)liquidClass > max);
		}

		public bool IsAbstract(LiquidClass liquidClass)
		{
			return classes[(int)liquidClass - 1].IsAbstract;
		}

		/// <summary>
		/// Looks only at methods stored under this class's tag, which includes abstract ones
		/// Extends copied from a base.
		/// </summary>
		public bool HasAbstractMethods(LiquidClass liquidClass)
		{
			int index = 0;
			int count = 0;

			string classTag = GetClassTag(liquidClass);

			count = methods.Count;
			for (index = 0; index < count; index++)
			{
				Method method = methods[index];

				if (method.ClassTag == classTag && method.IsAbstract)
				{
					return true;
				}
			}

			return false;
		}

		public Class GetClass(LiquidClass liquidClass)
		{
			return classes[(int)liquidClass - 1];
		}

		public Class GetClass(string tag)
		{
			return classes.FirstOrDefault(x => x.Tag == tag);
		}

		/// <summary>
		/// Fixed names cover the listed enum members; every other value is treated as a 1-based
		/// class number and indexed into the list.
		/// </summary>
		private string getClassTag(LiquidClass liquidClass)
		{
			switch (liquidClass)
			{
				case LiquidClass.None: return "";
				case LiquidClass.Null: return "null";
				case LiquidClass.Subclass: return "subclass";
				case LiquidClass.Bool: return "bool";
				case LiquidClass.Byte: return "byte";
				case LiquidClass.Short: return "short";
				case LiquidClass.Int: return "int";
				case LiquidClass.Long: return "long";
				case LiquidClass.Float: return "float";
				case LiquidClass.Double: return "double";
				case LiquidClass.String: return "string";
				case LiquidClass.Path: return "path";
				case LiquidClass.Color: return "color";
			}

			return classes[(int)liquidClass - 1].Tag;
		}

		/// <summary>
		/// With a subclass the tag gets the subclass tag in angle brackets appended, so a class
		/// with Int as subclass yields its own tag followed by "&lt;int&gt;".
		/// </summary>
		public string GetClassTag(LiquidClass liquidClass, LiquidClass subLiquidClass = LiquidClass.None)
		{
			string tag = getClassTag(liquidClass);

			if (subLiquidClass != LiquidClass.None)
			{
				tag += "<" + getClassTag(subLiquidClass) + ">";
			}

			return tag;
		}

		public string GetTypeTag(LiquidType liquidType)
		{
			string tag = getClassTag(liquidType.Class);

			if (liquidType.Subclass != LiquidClass.None)
			{
				tag += "<" + getClassTag(liquidType.Subclass) + ">";
			}

			return tag;
		}

		/// <summary>
		/// Fixed names are checked first; otherwise the first declared class with this tag wins,
		/// returned as its 1-based number, and None when none matches.
		/// </summary>
		public LiquidClass FindClass(string tag)
		{
			switch (tag)
			{
				case "subclass": return LiquidClass.Subclass;
				case "bool": return LiquidClass.Bool;
				case "byte": return LiquidClass.Byte;
				case "short": return LiquidClass.Short;
				case "int": return LiquidClass.Int;
				case "long": return LiquidClass.Long;
				case "float": return LiquidClass.Float;
				case "double": return LiquidClass.Double;
				case "string": return LiquidClass.String;
				case "path": return LiquidClass.Path;
				case "color": return LiquidClass.Color;
			}

			for (int i = 0; i < classes.Count; i++)
			{
				if (classes[i].Tag == tag)
				{
					return (LiquidClass)(i + 1);
				}
			}

			return LiquidClass.None;
		}

		/// <summary>
		/// Splits at the first '&lt;', so "X&lt;int&gt;" looks up "X" as the class and "int" as the
		/// subclass after trimming spaces and angle brackets. A subclass is only allowed on a class
		/// that is, or derives from, Collection, and otherwise this throws after the out values are
		/// set.
		/// </summary>
		public void FindClass(string tag, out LiquidClass liquidClass, out LiquidClass liquidSubclass)
		{
			liquidClass = LiquidClass.None;
			liquidSubclass = LiquidClass.None;

			int start = tag.IndexOf("<");
			if (start == -1)
			{
				liquidClass = FindClass(tag);
			}
			else
			{
				string classTag = tag.Substring(0, start);
				string subclassTag = tag.Substring(start + 1).Trim(' ', '<', '>');

				liquidClass = FindClass(classTag);
				liquidSubclass = FindClass(subclassTag);

				if (IsClassA(liquidClass, LiquidClass.Collection) == false)
				{
					throw new CompilerException("Can't use subclass without collection");
				}
			}
		}

		/// <summary>
		/// Copies the base class's Public and Protected members into the derived class under its
		/// tag, skipping any with the same key already there, so members the derived class added
		/// before this call take precedence. If the base was itself extended earlier, the members
		/// it inherited carry its tag and are passed on as well.
		/// </summary>
		public void Extends(LiquidClass liquidClass, LiquidClass baseLiquidClass)
		{
			if (baseLiquidClass != LiquidClass.None)
			{
				int index = 0;
				int count = 0;
				string classTag = GetClassTag(liquidClass);
				string baseClassTag = GetClassTag(baseLiquidClass);

				// The count is taken before the loop, so entries this loop appends are not visited
				// again.
				count = fields.Count;
				for (index = 0; index < count; index++)
				{
					Field field = fields[index];

					// Only class-level fields, marked by an empty function tag, are inherited;
					// locals of base methods are not. The copy keeps the base's address but is
					// stamped with the current ScopeDepth.
					if (field != null && field.ClassTag == baseClassTag && field.FunctionTag == "")
					{
						if (field.AccessModifier == AccessModifier.Public || field.AccessModifier == AccessModifier.Protected)
						{
							if (FindField(classTag, "", field.Tag) == 0)
							{
								AddField(field.AccessModifier, field.IsRef, classTag, "", field.Tag, field.LiquidType, field.Address);
							}
						}
					}
				}

				count = methods.Count;
				for (index = 0; index < count; index++)
				{
					Method method = methods[index];

					// Constructors are never inherited.
					if (method != null && method.Tag != "Constructor" && method.ClassTag == baseClassTag)
					{
						if (method.AccessModifier == AccessModifier.Public || method.AccessModifier == AccessModifier.Protected)
						{
							if (FindMethod(classTag, method.Tag, method.Parameters, method.ReturnLiquidType) == 0)
							{
								// A stub method is re-added through the stub overload with a null
								// delegate; any other method is re-added pointing at the same
								// target address.
								if (method.Stub != "")
								{
									AddMethod(method.AccessModifier, method.IsAbstract, method.IsVirtual, classTag, method.Tag, method.Parameters, method.ReturnLiquidType, method.Stub, null);
								}
								else
								{
									AddMethod(method.AccessModifier, method.IsAbstract, method.IsVirtual, classTag, method.Tag, method.Parameters, method.ReturnLiquidType, method.Target.Address);
								}
							}
						}
					}
				}

				count = functions.Count;
				for (index = 0; index < count; index++)
				{
					Function function = functions[index];

					if (function != null && function.ClassTag == baseClassTag)
					{
						if (function.AccessModifier == AccessModifier.Public || function.AccessModifier == AccessModifier.Protected)
						{
							if (FindFunction(classTag, function.Tag, function.Parameters, function.ReturnLiquidType) == 0)
							{
								if (function.Stub != "")
								{
									AddFunction(function.AccessModifier, classTag, function.Tag, function.Parameters, function.ReturnLiquidType, function.Stub, null);
								}
								else
								{
									AddFunction(function.AccessModifier, classTag, function.Tag, function.Parameters, function.ReturnLiquidType, function.Target.Address);
								}
							}
						}
					}
				}
			}
		}

		public LiquidClass GetBaseLiquidClass(LiquidClass liquidClass)
		{
			return GetClass(liquidClass).BaseLiquidClass;
		}

		/// <summary>
		/// A type matches itself; otherwise any built-in (negative) type matches nothing else, and
		/// a class matches when the base appears anywhere along its BaseLiquidClass chain.
		/// </summary>
		public bool IsClassA(LiquidClass liquidClass, LiquidClass baseLiquidClass)
		{
			if (liquidClass == baseLiquidClass)
			{
				return true;
			}

			if (IsBuiltInType(liquidClass) || IsBuiltInType(baseLiquidClass))
			{
				return false;
			}

			while (liquidClass != LiquidClass.None)
			{
				if (liquidClass == baseLiquidClass)
				{
					return true;
				}

				liquidClass = GetClass(liquidClass).BaseLiquidClass;
			}

			return false;
		}

		/// <summary>
		/// The field records the ScopeDepth at the time it is added, which decides when
		/// RemoveOutOfScopeFields drops it.
		/// </summary>
		public Field AddField(AccessModifier accessModifier, bool isRef, string classTag, string functionTag, string tag, LiquidType liquidType, int address)
		{
			Field field = new Field
			{
				ScopeDepth = compiler.ScopeDepth,
				AccessModifier = accessModifier,
				IsRef = isRef,
				ClassTag = classTag,
				FunctionTag = functionTag,
				Tag = tag,
				LiquidType = liquidType,
				Address = address
			};
			fields.Add(field);

			return field;
		}

		public void RemoveField(Field item)
		{
			fields.Remove(item);
		}

		/// <summary>
		/// Removes every field of one class and function pair, such as all locals of one function.
		/// </summary>
		public void RemoveFields(string classTag, string functionTag)
		{
			fields.RemoveAll(x => x.ClassTag == classTag && x.FunctionTag == functionTag);
		}

		/// <summary>
		/// Drops only fields stamped with the current depth and returns how many were removed;
		/// those from outer depths stay.
		/// </summary>
		public int RemoveOutOfScopeFields()
		{
			return fields.RemoveAll(x => x.ScopeDepth == compiler.ScopeDepth);
		}

		public Field GetField(int index)
		{
			return fields[index - 1];
		}

		public Field GetField(string classTag, string functionTag, string tag)
		{
			return fields.FirstOrDefault(x => x.ClassTag == classTag && x.FunctionTag == functionTag && x.Tag == tag);
		}

		public int FindField(string classTag, string functionTag, string tag)
		{
			for (int i = 0; i < fields.Count; i++)
			{
				if (fields[i].ClassTag == classTag && fields[i].FunctionTag == functionTag && fields[i].Tag == tag)
				{
					return i + 1;
				}
			}

			return 0;
		}

		/// <summary>
		/// Stores the stub text and wraps the delegate, which may be null, in the Target; a
		/// non-empty Stub is how Extends tells these entries apart from address-based ones.
		/// </summary>
		public Method AddMethod(AccessModifier accessModifier, bool isAbstract, bool isVirtual, string classTag, string tag, string parameters, LiquidType returnLiquidType, string stub, FunctionDelegate functionDelegate = null)
		{
			Method method = new Method
			{
				AccessModifier = accessModifier,
				IsAbstract = isAbstract,
				IsVirtual = isVirtual,
				ClassTag = classTag,
				Tag = tag,
				Parameters = parameters,
				ReturnLiquidType = returnLiquidType,
				Stub = stub,
				Target = new Target(functionDelegate),
				MemoryRequired = 0
			};
			methods.Add(method);

			return method;
		}

		public Method AddMethod(AccessModifier accessModifier, bool isAbstract, bool isVirtual, string classTag, string tag, string parameters, LiquidType returnLiquidType, int address)
		{
			Method method = new Method
			{
				AccessModifier = accessModifier,
				IsAbstract = isAbstract,
				IsVirtual = isVirtual,
				ClassTag = classTag,
				Tag = tag,
				Parameters = parameters,
				ReturnLiquidType = returnLiquidType,
				Stub = "",
				Target = new Target(address),
				MemoryRequired = 0
			};
			methods.Add(method);

			return method;
		}

		public void RemoveMethod(Method item)
		{
			methods.Remove(item);
		}

		public Method GetMethod(int index)
		{
			return methods[index - 1];
		}

		public Method GetMethod(string classTag, string tag)
		{
			return methods.FirstOrDefault(x => x.ClassTag == classTag && x.Tag == tag);
		}

		public Method GetMethod(string classTag, string tag, string parameters)
		{
			return methods.FirstOrDefault(x => x.ClassTag == classTag && x.Tag == tag && x.Parameters == parameters);
		}

		/// <summary>
		/// Return types are compared through their Combo values rather than by reference.
		/// </summary>
		public Method GetMethod(string classTag, string tag, string parameters, LiquidType returnLiquidType)
		{
			return methods.FirstOrDefault(x => x.ClassTag == classTag && x.Tag == tag && x.Parameters == parameters && x.ReturnLiquidType.Combo == returnLiquidType.Combo);
		}

		public int FindMethod(string classTag, string tag)
		{
			for (int i = 0; i < methods.Count; i++)
			{
				if (methods[i].ClassTag == classTag && methods[i].Tag == tag)
				{
					return i + 1;
				}
			}

			return 0;
		}

		public int FindMethod(string classTag, string tag, string parameters)
		{
			for (int i = 0; i < methods.Count; i++)
			{
				if (methods[i].ClassTag == classTag && methods[i].Tag == tag && methods[i].Parameters == parameters)
				{
					return i + 1;
				}
			}

			return 0;
		}

		public int FindMethod(string classTag, string tag, string parameters, LiquidType returnLiquidType)
		{
			for (int i = 0; i < methods.Count; i++)
			{
				if (methods[i].ClassTag == classTag && methods[i].Tag == tag && methods[i].Parameters == parameters && methods[i].ReturnLiquidType.Combo == returnLiquidType.Combo)
				{
					return i + 1;
				}
			}

			return 0;
		}

		/// <summary>
		/// Ten passes run from strictest to loosest: each MatchState first without, then with,
		/// class-inheritance compatibility. The earliest pass that finds a candidate wins, and
		/// within a pass the first method in list order is taken.
		/// </summary>
		public Method MatchMethod(string classTag, string tag, string signature)
		{
			Method match;

			match = findMethodMatch(classTag, tag, signature, MatchState.Exact, true);
			if (match != null)
			{
				return match;
			}

			match = findMethodMatch(classTag, tag, signature, MatchState.Exact, false);
			if (match != null)
			{
				return match;
			}

			match = findMethodMatch(classTag, tag, signature, MatchState.Widen, true);
			if (match != null)
			{
				return match;
			}

			match = findMethodMatch(classTag, tag, signature, MatchState.Widen, false);
			if (match != null)
			{
				return match;
			}

			match = findMethodMatch(classTag, tag, signature, MatchState.Widen64, true);
			if (match != null)
			{
				return match;
			}

			match = findMethodMatch(classTag, tag, signature, MatchState.Widen64, false);
			if (match != null)
			{
				return match;
			}

			match = findMethodMatch(classTag, tag, signature, MatchState.Narrow, true);
			if (match != null)
			{
				return match;
			}

			match = findMethodMatch(classTag, tag, signature, MatchState.Narrow, false);
			if (match != null)
			{
				return match;
			}

			match = findMethodMatch(classTag, tag, signature, MatchState.Narrow64, true);
			if (match != null)
			{
				return match;
			}

			match = findMethodMatch(classTag, tag, signature, MatchState.Narrow64, false);
			if (match != null)
			{
				return match;
			}

			return null;
		}

		/// <summary>
		/// Only methods with the same class tag and name are tried; parameter compatibility is left
		/// to findMatch.
		/// </summary>
		private Method findMethodMatch(string classTag, string tag, string signature, MatchState state, bool isStrict)
		{
			for (int i = 0; i < methods.Count; i++)
			{
				if (methods[i].ClassTag == classTag && methods[i].Tag == tag)
				{
					if (findMatch(signature, methods[i].Parameters, state, isStrict))
					{
						return methods[i];
					}
				}
			}

			return null;
		}

		/// <summary>
		/// An inline function carries the pCode to emit in place of a call and an empty Target.
		/// </summary>
		public Function AddFunction(AccessModifier accessModifier, string classTag, string tag, string parameters, LiquidType returnLiquidType, pCode inline)
		{
			Function function = new Function
			{
				AccessModifier = accessModifier,
				ClassTag = classTag,
				Tag = tag,
				Parameters = parameters,
				ReturnLiquidType = returnLiquidType,
				Inline = inline,
				Stub = "",
				Target = new Target(),
				MemoryRequired = 0
			};
			functions.Add(function);

			return function;
		}

		/// <summary>
		/// Non-inline overloads set Inline to pCode.Halt.
		/// </summary>
		public Function AddFunction(AccessModifier accessModifier, string classTag, string tag, string parameters, LiquidType returnLiquidType, string stub, FunctionDelegate functionDelegate = null)
		{
			Function function = new Function
			{
				AccessModifier = accessModifier,
				ClassTag = classTag,
				Tag = tag,
				Parameters = parameters,
				ReturnLiquidType = returnLiquidType,
				Inline = pCode.Halt,
				Stub = stub,
				Target = new Target(functionDelegate),
				MemoryRequired = 0
			};
			functions.Add(function);

			return function;
		}

		public Function AddFunction(AccessModifier accessModifier, string classTag, string tag, string parameters, LiquidType returnLiquidType, int address)
		{
			Function function = new Function
			{
				AccessModifier = accessModifier,
				ClassTag = classTag,
				Tag = tag,
				Parameters = parameters,
				ReturnLiquidType = returnLiquidType,
				Inline = pCode.Halt,
				Stub = "",
				Target = new Target(address),
				MemoryRequired = 0
			};
			functions.Add(function);

			return function;
		}

		public void RemoveFunction(Function item)
		{
			functions.Remove(item);
		}

		public Function GetFunction(int index)
		{
			return functions[index - 1];
		}

		public Function GetFunction(string classTag, string tag)
		{
			return functions.FirstOrDefault(x => x.ClassTag == classTag && x.Tag == tag);
		}

		public Function GetFunction(string classTag, string tag, string parameters)
		{
			return functions.FirstOrDefault(x => x.ClassTag == classTag && x.Tag == tag && x.Parameters == parameters);
		}

		public Function GetFunction(string classTag, string tag, string parameters, LiquidType returnLiquidType)
		{
			return functions.FirstOrDefault(x => x.ClassTag == classTag && x.Tag == tag && x.Parameters == parameters && x.ReturnLiquidType.Combo == returnLiquidType.Combo);
		}

		public int FindFunction(string classTag, string tag)
		{
			for (int i = 0; i < functions.Count; i++)
			{
				if (functions[i].ClassTag == classTag && functions[i].Tag == tag)
				{
					return i + 1;
				}
			}

			return 0;
		}

		public int FindFunction(string classTag, string tag, string parameters)
		{
			for (int i = 0; i < functions.Count; i++)
			{
				if (functions[i].ClassTag == classTag && functions[i].Tag == tag && functions[i].Parameters == parameters)
				{
					return i + 1;
				}
			}

			return 0;
		}

		public int FindFunction(string classTag, string tag, string parameters, LiquidType returnLiquidType)
		{
			for (int i = 0; i < functions.Count; i++)
			{
				if (functions[i].ClassTag == classTag && functions[i].Tag == tag && functions[i].Parameters == parameters && functions[i].ReturnLiquidType.Combo == returnLiquidType.Combo)
				{
					return i + 1;
				}
			}

			return 0;
		}

		/// <summary>
		/// Same ten-pass order as MatchMethod, applied to the functions list.
		/// </summary>
		public Function MatchFunction(string classTag, string tag, string signature)
		{
			Function match;

			match = findFunctionMatch(classTag, tag, signature, MatchState.Exact, true);
			if (match != null)
			{
				return match;
			}

			match = findFunctionMatch(classTag, tag, signature, MatchState.Exact, false);
			if (match != null)
			{
				return match;
			}

			match = findFunctionMatch(classTag, tag, signature, MatchState.Widen, true);
			if (match != null)
			{
				return match;
			}

			match = findFunctionMatch(classTag, tag, signature, MatchState.Widen, false);
			if (match != null)
			{
				return match;
			}

			match = findFunctionMatch(classTag, tag, signature, MatchState.Widen64, true);
			if (match != null)
			{
				return match;
			}

			match = findFunctionMatch(classTag, tag, signature, MatchState.Widen64, false);
			if (match != null)
			{
				return match;
			}

			match = findFunctionMatch(classTag, tag, signature, MatchState.Narrow, true);
			if (match != null)
			{
				return match;
			}

			match = findFunctionMatch(classTag, tag, signature, MatchState.Narrow, false);
			if (match != null)
			{
				return match;
			}

			match = findFunctionMatch(classTag, tag, signature, MatchState.Narrow64, true);
			if (match != null)
			{
				return match;
			}

			match = findFunctionMatch(classTag, tag, signature, MatchState.Narrow64, false);
			if (match != null)
			{
				return match;
			}

			return null;
		}

		private Function findFunctionMatch(string classTag, string tag, string signature, MatchState state, bool isStrict)
		{
			for (int i = 0; i < functions.Count; i++)
			{
				if (functions[i].ClassTag == classTag && functions[i].Tag == tag)
				{
					if (findMatch(signature, functions[i].Parameters, state, isStrict))
					{
						return functions[i];
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Identical signature strings match at once. Otherwise the outer spaces, parentheses and
		/// brackets are trimmed and both sides are split on commas and compared position by
		/// position; lists of different length never match, and two empty lists do.
		/// </summary>
		private bool findMatch(string argumentSignature, string parameterSignature, MatchState state, bool isStrict)
		{
			if (argumentSignature == parameterSignature)
			{
				return true;
			}

			string[] arguments = argumentSignature.Trim(' ', '(', ')', '[', ']').Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			string[] parameters = parameterSignature.Trim(' ', '(', ')', '[', ']').Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			if (arguments.Length != parameters.Length)
			{
				return false;
			}

			for (int i = 0; i < parameters.Length; i++)
			{
				string argument = arguments[i];
				string parameter = parameters[i];

				// A "subclass" parameter accepts any argument.
				if (parameter == "subclass")
				{
					continue;
				}

				// A leading '=' is dropped only when both sides have it; if just one side has it,
				// the strings are compared as they stand.
				if (argument[0] == '=' && parameter[0] == '=')
				{
					argument = argument.Substring(1);
					parameter = parameter.Substring(1);
				}

				if (argument == parameter)
				{
					continue;
				}

				// Because each test uses >= on MatchState, every later state also allows the
				// conversions of the earlier ones. For example, arguments "(int,byte)" against
				// parameters "(int,short)" fail both Exact passes and match on the strict Widen
				// pass through byte to short.
				if (state >= MatchState.Widen && ((argument == "byte" && parameter == "short") || ((argument == "byte" || argument == "short") && parameter == "int") || (argument == "float" && parameter == "double")))
				{
					continue;
				}

				// Widen64 adds conversions to long, and from any integer type to float or double.
				if (state >= MatchState.Widen64 && (((argument == "byte" || argument == "short" || argument == "int") && parameter == "long") || ((argument == "byte" || argument == "short" || argument == "int" || argument == "long") && parameter == "float") || ((argument == "byte" || argument == "short" || argument == "int" || argument == "long") && parameter == "double")))
				{
					continue;
				}

				// Narrow allows short and int to go down to smaller integers and double to float.
				if (state >= MatchState.Narrow && ((argument == "short" && parameter == "byte") || (argument == "int" && (parameter == "byte" || parameter == "short")) || (argument == "double" && parameter == "float")))
				{
					continue;
				}

				// Narrow64 allows long, float and double to go down to any smaller or integer
				// type.
				if (state >= MatchState.Narrow64 && ((argument == "long" && (parameter == "byte" || parameter == "short" || parameter == "int")) || (argument == "float" && (parameter == "byte" || parameter == "short" || parameter == "int" || parameter == "long")) || (argument == "double" && (parameter == "byte" || parameter == "short" || parameter == "int" || parameter == "long"))))
				{
					continue;
				}

				// A null argument is accepted for any parameter, even in a strict pass.
				if (argument == "null")
				{
					continue;
				}

				// Strict passes stop here, so a class argument is accepted for a different class
				// parameter only in the loose passes.
				if (isStrict)
				{
					return false;
				}

				// In the loose pass both names are looked up as classes, and the argument must be
				// the parameter's class or derive from it.
				LiquidClass argumentClass = FindClass(argument);
				LiquidClass parameterClass = FindClass(parameter);

				if (IsClassA(argumentClass, parameterClass) == false)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Writes only the fields, one row each in 20-character padded columns under a header and a
		/// line of '=' signs.
		/// </summary>
		private void writeSymbolTableToDisk(string fileName)
		{
			StringBuilder sb = new StringBuilder();
			string classTagColumn = "ClassTag".PadRight(20);
			string functionTagColumn = "FunctionTag".PadRight(20);
			string tagColumn = "Tag".PadRight(20);
			string classColumn = "Class".PadRight(20);
			string isObjectColumn = "IsObject";
			sb.AppendLine(classTagColumn + "  " + functionTagColumn + "  " + tagColumn + "  " + classColumn + "  " + isObjectColumn);
			sb.AppendLine(new string('=', 108));
			foreach (Field field in fields)
			{
				classTagColumn = field.ClassTag.PadRight(20);
				functionTagColumn = field.FunctionTag.PadRight(20);
				tagColumn = field.Tag.PadRight(20);
				classColumn = field.LiquidType.Class.ToString().PadRight(20);
				// IsObject is true only for class values above None, so built-in types with
				// negative values and None print False.
				isObjectColumn = (field.LiquidType.Class > LiquidClass.None).ToString();
				sb.AppendLine(classTagColumn + "  " + functionTagColumn + "  " + tagColumn + "  " + classColumn + "  " + isObjectColumn);
			}
			sb.AppendLine();

			// The file name is appended directly to LiquidTempPath, and any existing file is
			// overwritten.
			File.WriteAllText(Program.LiquidTempPath + fileName, sb.ToString());
		}

		/// <summary>
		/// The declaration order sets the loosening sequence, since findMatch compares states with
		/// &gt;=; reordering these members changes which conversions each pass allows.
		/// </summary>
		public enum MatchState
		{
			Exact,
			Widen,
			Widen64,
			Narrow,
			Narrow64
		}
	}
}
