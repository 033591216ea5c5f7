namespace BrivoZo
{
	/// <summary>
	/// Instruction codes for the virtual machine. Only None and Halt set a value, and both are 0,
	/// so they are the same code: a zeroed instruction reads as Halt, and ToString or a switch
	/// cannot tell the two names apart. Metadata is 1, and every later member takes the next number
	/// in the order written here. Adding, removing or reordering a member moves the number of every
	/// member after it, so any stored or generated code built with the old numbers would decode as
	/// different instructions. Put new codes just before Fail, and keep paired members together.
	/// A0/A1 work on ints, D0/D1 on floats or doubles, C0/C1 on Int64 values (the Q prefix), and W
	/// on strings. The names hold those pairings, not the numbers, so nothing in the numbering
	/// checks that a D code is given a double. The Move, Push and Pop groups must stay matched for
	/// each register pair, or code that pushes one register and pops another loses balance.
	/// </summary>
	public enum pCode
	{
		///<summary>
		/// None
		///</summary>
		None = 0,
		
		/// <summary>
		/// Stops execution
		/// </summary> 
		Halt = 0,

		/// <summary>
		/// Thunk variable metadata
		/// </summary> 
		Metadata,

		/// <summary>
		/// Allocate stack space
		/// </summary> 
		Alloc,

		/// <summary>
		/// Decrement SP
		/// </summary> 
		DecrSP,
	
		/// <summary>
		/// Point at global variable
		/// </summary> 
		PointGlobal,

		/// <summary>
		/// Point at macro variable
		/// </summary> 
		PointMacro,

		/// <summary>
		/// Point at base pointer variable
		/// </summary> 
		PointBP,
		
		/// <summary>
		/// Point at stack pointer variable
		/// </summary> 
		PointSP,
		
		/// <summary>
		/// Point at micro variable
		/// </summary> 
		PointMicro,
		
		/// <summary>
		/// Point at array deferred
		/// </summary> 
		PointArray,

		/// <summary>
		/// Point at matrix deferred
		/// </summary> 
		PointMatrix,

		/// <summary>
		/// Point at list deferred
		/// </summary> 
		PointList,

		/// <summary>
		/// Point at hashtable deferred
		/// </summary> 
		PointHashTable,

		/// <summary>
		/// This!
		/// </summary> 
		This,

		/// <summary>
		/// Process / ProcessID
		/// </summary> 
		Process,
		
		/// <summary>
		/// New process
		/// </summary> 
		New,

		/// <summary>
		/// Copy
		/// </summary> 
		Copy,

		/// <summary>
		/// Adopt
		/// </summary> 
		Adopt,

		/// <summary>
		/// Assign
		/// </summary> 
		Assign,

		/// <summary>
		/// Free
		/// </summary> 
		Free,

		/// <summary>
		/// Free A1
		/// </summary> 
		FreeA1,
		
		/// <summary>
		/// Free on error
		/// </summary> 
		FreeOnErr,

		/// <summary>
		/// Subclass
		/// </summary> 
		Subclass,

		/// <summary>
		/// Convert As
		/// </summary> 
		ConvertAs,
		
		/// <summary>
		/// Check Is
		/// </summary> 
		CheckIs,

		/// <summary>
		/// Check Is Not
		/// </summary> 
		CheckIsNot,

		/// <summary>
		/// Constant A0 Int
		/// </summary> 
		ConstA0,
		
		/// <summary>
		/// Constant A1 Int
		/// </summary> 
		ConstA1,
		
		/// <summary>
		/// Load A0 Int
		/// </summary> 
		LoadA0,

		/// <summary>
		/// Load A1 Int
		/// </summary> 
		LoadA1,

		/// <summary>
		/// Boolean	
		/// </summary> 
		Boolean,

		/// <summary>
		/// Store A0 Int
		/// </summary> 
		StoreA0,

		/// <summary>
		/// Store A1 Int
		/// </summary> 
		StoreA1,

		/// <summary>
		/// Move A0 A1
		/// </summary> 
		MoveA0A1,
		
		/// <summary>
		/// Move A1 A0
		/// </summary> 
		MoveA1A0,

		/// <summary>
		/// Push A0 Int
		/// </summary> 
		PushA0,
		
		/// <summary>
		/// Push A0 Object
		/// </summary> 
		PushA0Obj,

		/// <summary>
		/// Push A1 Int
		/// </summary> 
		PushA1,

		/// <summary>
		/// Push A1 Object
		/// </summary> 
		PushA1Obj,
		
		/// <summary>
		/// Pop A0 Int
		/// </summary> 
		PopA0,
		
		/// <summary>
		/// Pop A1 Int
		/// </summary> 
		PopA1,
		
		/// <summary>
		/// Move A0 D0
		/// </summary> 
		MoveA0D0,

		/// <summary>
		/// Move A1 D1
		/// </summary> 
		MoveA1D1,

		/// <summary>
		/// Nega A0 Int
		/// </summary> 
		NegA0,

		/// <summary>
		/// Nega A1 Int
		/// </summary> 
		NegA1,

		/// <summary>
		/// Logical Not A0 Int
		/// </summary> 
		NotA0,

		/// <summary>
		/// Logical Not A1 Int
		/// </summary> 
		NotA1,

		/// <summary>
		/// Incr A0 Int
		/// </summary> 
		IncA0,

		/// <summary>
		/// Incr A1 Int
		/// </summary> 
		IncA1,

		/// <summary>
		/// Decr A0 Int
		/// </summary> 
		DecA0,
		
		/// <summary>
		/// Decr A1 Int
		/// </summary> 
		DecA1,

		/// <summary>
		/// Abs
		/// </summary> 
		Abs,
		
		/// <summary>
		/// Sign
		/// </summary> 
		Sign,
		
		/// <summary>
		/// Add
		/// </summary> 
		Add,
		
		/// <summary>
		/// Sub
		/// </summary> 
		Sub,

		/// <summary>
		/// Mod
		/// </summary> 
		Mod,
		
		/// <summary>
		/// Mult
		/// </summary> 
		Mult,
		
		/// <summary>
		/// Div
		/// </summary> 
		Div,

		/// <summary>
		/// Power
		/// </summary> 
		Power,

		/// <summary>
		/// Binary Shift Left
		/// </summary> 
		Shl,

		/// <summary>
		/// Binary Shift Right
		/// </summary> 
		Shr,

		/// <summary>
		/// Binary Shift Left Const
		/// </summary> 
		ShlConst,

		/// <summary>
		/// Binary Shift Right Const
		/// </summary> 
		ShrConst,
		
		/// <summary>
		/// Equal
		/// </summary> 
		Equal,
		
		/// <summary>
		/// Not Equal
		/// </summary> 
		NotEqual,
		
		/// <summary>
		/// Less Than
		/// </summary> 
		Less,
		
		/// <summary>
		/// Less Than Or Equal
		/// </summary> 
		LessEqual,
		
		/// <summary>
		/// Greater Than
		/// </summary> 
		Greater,

		/// <summary>
		/// Greater Than Or Equal
		/// </summary> 
		GreaterEqual,

		/// <summary>
		/// And
		/// </summary> 
		And,

		/// <summary>
		/// Or
		/// </summary> 
		Or,

		/// <summary>
		/// Xor
		/// </summary> 
		Xor,

		/// <summary>
		/// Not 
		/// </summary> 
		LNot,

		/// <summary>
		/// And
		/// </summary> 
		LAnd,

		/// <summary>
		/// Or
		/// </summary> 
		LOr,

		/// <summary>
		/// Xor
		/// </summary> 
		LXor,
		
		/// <summary>
		/// Constant D0 Float
		/// </summary> 
		DConstD0Float,

		/// <summary>
		/// Constant D1 Float
		/// </summary> 
		DConstD1Float,
		
		/// <summary>
		/// Load D0 Float
		/// </summary> 
		DLoadD0Float,

		/// <summary>
		/// Load D0 Int
		/// </summary>
		DLoadD0Int,

		/// <summary>
		/// Load D1 Float
		/// </summary> 
		DLoadD1Float,
		
		/// <summary>
		/// Load D1 Int
		/// </summary>
		DLoadD1Int,

		/// <summary>
		/// Store D0 Float
		/// </summary> 
		DStoreD0Float,

		/// <summary>
		/// Store D1 Float
		/// </summary> 
		DStoreD1Float,

		/// <summary>
		/// Move D0 D1
		/// </summary> 
		MoveD0D1,

		/// <summary>
		/// Move D1 D0
		/// </summary> 
		MoveD1D0,
		
		/// <summary>
		/// Push D0 Float
		/// </summary> 
		DPushD0Float,

		/// <summary>
		/// Push D1 Float
		/// </summary> 
		DPushD1Float,
		
		/// <summary>
		/// Pop D0 Float
		/// </summary> 
		DPopD0Float,
		
		/// <summary>
		/// Pop D1 Float
		/// </summary> 
		DPopD1Float,
		
		/// <summary>
		/// Move D0 A0
		/// </summary> 
		MoveD0A0,

		/// <summary>
		/// Move D1 A1
		/// </summary> 
		MoveD1A1,

		/// <summary>
		/// Nega D0 Float
		/// </summary> 
		DNegD0,

		/// <summary>
		/// Nega D1 Float
		/// </summary> 
		DNegD1,

		/// <summary>
		/// Incr D0 Float
		/// </summary> 
		DIncD0,

		/// <summary>
		/// Incr D1 Float
		/// </summary> 
		DIncD1,

		/// <summary>
		/// Decr D0 Float
		/// </summary> 
		DDecD0,
		
		/// <summary>
		/// Decr D1 Float
		/// </summary> 
		DDecD1,
		
		/// <summary>
		/// Integer
		/// </summary> 
		DInt,

		/// <summary>
		/// Absolute value
		/// </summary> 
		DAbs,

		/// <summary>
		/// Sign
		/// </summary> 
		DSign,

		/// <summary>
		/// Value
		/// </summary> 
		DVal,

		/// <summary>
		/// Fractional part
		/// </summary> 
		DFrac,

		/// <summary>
		/// Ceiling
		/// </summary> 
		DCeiling,

		/// <summary>
		/// Floor
		/// </summary> 
		DFloor,

		/// <summary>
		/// Round
		/// </summary> 
		DRound,
		
		/// <summary>
		/// Truncate
		/// </summary> 
		DTruncate,
		
		/// <summary>
		/// Tangent
		/// </summary> 
		DTan,
		
		/// <summary>
		/// Hyperbolic Tangent
		/// </summary> 
		DTanh,
		
		/// <summary>
		/// Arctangent
		/// </summary> 
		DAtan,

		/// <summary>
		/// Cosine
		/// </summary> 
		DCos,
		
		/// <summary>
		/// Hyperbolic Cosine
		/// </summary> 
		DCosh,
		
		/// <summary>
		/// Arccosine
		/// </summary> 
		DAcos,

		/// <summary>
		/// Sine
		/// </summary> 
		DSin,
		
		/// <summary>
		/// Hyperbolic Sine
		/// </summary> 
		DSinh,
		
		/// <summary>
		/// Arcsine
		/// </summary> 
		DAsin,
		
		/// <summary>
		/// Base-e exponential
		/// </summary> 
		DExp,
		
		/// <summary>
		/// Base-2 exponential
		/// </summary> 
		DExp2,
		
		/// <summary>
		/// Base-10 exponential
		/// </summary> 
		DExp10,
		
		/// <summary>
		/// Base-e logarithm
		/// </summary> 
		DLog,
		
		/// <summary>
		/// Base-2 logarithm
		/// </summary> 
		DLog2,
		
		/// <summary>
		/// Base-10 logarithm
		/// </summary> 
		DLog10,

		/// <summary>
		/// Square
		/// </summary> 
		DSq,
		
		/// <summary>
		/// Square Root
		/// </summary> 
		DSqrt,

		/// <summary>
		/// Add
		/// </summary> 
		DAdd,
		
		/// <summary>
		/// Sub
		/// </summary> 
		DSub,

		/// <summary>
		/// Mod
		/// </summary> 
		DMod,
		
		/// <summary>
		/// Mult
		/// </summary> 
		DMult,
		
		/// <summary>
		/// Div
		/// </summary> 
		DDiv,
		
		/// <summary>
		/// Power
		/// </summary> 
		DPower,

		/// <summary>
		/// Equal
		/// </summary> 
		DEqual,
		
		/// <summary>
		/// Not Equal
		/// </summary> 
		DNotEqual,
		
		/// <summary>
		/// Less Than
		/// </summary> 
		DLess,
		
		/// <summary>
		/// Less Or Equal Than
		/// </summary> 
		DLessEqual,

		/// <summary>
		/// Greater Than
		/// </summary> 
		DGreater,

		/// <summary>
		/// Greater Or Equal Than
		/// </summary> 
		DGreaterEqual,

		/// <summary>
		/// Constant A0 String
		/// </summary> 
		WConstA0,

		/// <summary>
		/// Constant A1 String
		/// </summary> 
		WConstA1,

		/// <summary>
		/// Clone A0 String
		/// </summary> 
		WCloneA0,

		/// <summary>
		/// Clone A1 String
		/// </summary> 
		WCloneA1,
		
		/// <summary>
		/// Join String
		/// </summary> 
		WJoin,

		/// <summary>
		/// Convert String A0 as Result
		/// </summary> 
		WStrA0,

		/// <summary>
		/// Convert String D0 Float as Result
		/// </summary> 
		WStrD0Float,
		
		/// <summary>
		/// Adopt String A0
		/// </summary>
		WAdopt,

		/// <summary>
		/// Assign String A1
		/// </summary> 
		WAssign,
		
		/// <summary>
		/// Free String A0
		/// </summary> 
		WFree,

		/// <summary>
		/// Free String A1
		/// </summary> 
		WFreeA1,

		/// <summary>
		/// Equal (String)
		/// </summary> 
		WEqual,
		
		/// <summary>
		/// Not Equal (String)
		/// </summary> 
		WNotEqual,
		
		/// <summary>
		/// Less Than (String)
		/// </summary> 
		WLess,

		/// <summary>
		/// Greater Than
		/// </summary> 
		WGreater,
		
		/// <summary>
		/// Jump
		/// </summary> 
		Jump,

		/// <summary>
		/// Jump False
		/// </summary> 
		JumpFalse,
		
		/// <summary>
		/// Jump True
		/// </summary> 
		JumpTrue,

		/// <summary>
		/// Gosub
		/// </summary> 
		Gosub,

		/// <summary>
		/// Return
		/// </summary> 
		Return,
		

		/// <summary>
		/// Stub (Extrinsic) Function
		/// </summary> 
		Stub,

		/// <summary>
		/// Call (Extrinsic) Function
		/// </summary> 
		Call,
		
		/// <summary>
		/// Virtual Call (Extrinsic) Function
		/// </summary> 
		VTable,
		
		/// <summary>
		/// Stub (Extrinsic) Function From Extern Class
		/// </summary> 
		StubClass,

		/// <summary>
		/// Call (Extrinsic) Function From Extern Class
		/// </summary> 
		CallClass,
		
		/// <summary>
		/// Virtual Call (Extrinsic) Function From Extern Class
		/// </summary> 
		VTableClass,
		
		/// <summary>
		/// API (Intrinsic) Procedure
		/// </summary> 
		API,

		/// <summary>
		/// Function End
		/// </summary> 
		EndFunc,

		/// <summary>
		/// Throw
		/// </summary> 
		Throw,
		
		/// <summary>
		/// Byte A0
		/// </summary> 
		Byte,

		/// <summary>
		/// Byte A1
		/// </summary> 
		ByteA1,

		/// <summary>
		/// Short A0
		/// </summary> 
		Short,

		/// <summary>
		/// Short A1
		/// </summary> 
		ShortA1,
		
		// Cross primitives
		
		/// <summary>
		/// A0 -> C0
		/// </summary> 
		MoveA0C0,

		/// <summary>
		/// A1 -> C1
		/// </summary> 
		MoveA1C1,

		/// <summary>
		/// C0 -> A0
		/// </summary> 
		MoveC0A0,

		/// <summary>
		/// C1 -> A1
		/// </summary> 
		MoveC1A1,

		/// <summary>
		/// D0 -> C0
		/// </summary> 
		MoveD0C0,

		/// <summary>
		/// D1 -> C1
		/// </summary> 
		MoveD1C1,

		/// <summary>
		/// C0 -> D0
		/// </summary> 
		MoveC0D0,

		/// <summary>
		/// C1 -> D1
		/// </summary> 
		MoveC1D1,

		/// <summary>
		/// C0 -> C1
		/// </summary> 
		MoveC0C1,

		/// <summary>
		/// C1 -> C0
		/// </summary> 
		MoveC1C0,
		
		/// <summary>
		/// D -> A -> C (Convert D0 Float as Result C0)
		/// </summary> 
		WStrC0,

		// Blades
		
		/// <summary>
		/// Constant Q0 Int64
		/// </summary> 
		QConstC0,
		
		/// <summary>
		/// Constant Q1 Int64
		/// </summary> 
		QConstC1,
		
		/// <summary>
		/// Load C0 Int64
		/// </summary> 
		QLoadC0,
		
		/// <summary>
		/// Load C0 Int
		/// </summary>
		QLoadC0Int,
		
		/// <summary>
		/// Load C1 Int64
		/// </summary> 
		QLoadC1,
		
		/// <summary>
		/// Load C1 Int
		/// </summary> 
		QLoadC1Int,
		
		/// <summary>
		/// Push C0 Int64
		/// </summary> 
		QPushC0,

		/// <summary>
		/// Push C1 Int64
		/// </summary> 
		QPushC1,
		
		/// <summary>
		/// Pop C0 Int64
		/// </summary> 
		QPopC0,
		
		/// <summary>
		/// Pop C1 Int64
		/// </summary> 
		QPopC1,

		/// <summary>
		/// Nega Q0
		/// </summary> 
		QNegC0,

		/// <summary>
		/// Nega Q1 
		/// </summary> 
		QNegC1,
		
		/// <summary>
		/// Logical Not Q0
		/// </summary> 
		QNotC0,

		/// <summary>
		/// Logical Not Q1
		/// </summary> 
		QNotC1,

		/// <summary>
		/// Incr Q0 
		/// </summary> 
		QIncC0,

		/// <summary>
		/// Incr Q1 
		/// </summary> 
		QIncC1,

		/// <summary>
		/// Decr Q0 
		/// </summary> 
		QDecC0,
		
		/// <summary>
		/// Decr Q1 
		/// </summary> 
		QDecC1,

		/// <summary>
		/// Abs
		/// </summary> 
		QAbs,
		
		/// <summary>
		/// Sign
		/// </summary> 
		QSign,
		
		/// <summary>
		/// Add
		/// </summary> 
		QAdd,
		
		/// <summary>
		/// Sub
		/// </summary> 
		QSub,

		/// <summary>
		/// Mod
		/// </summary> 
		QMod,
		
		/// <summary>
		/// Mult
		/// </summary> 
		QMult,
		
		/// <summary>
		/// Div
		/// </summary> 
		QDiv,

		/// <summary>
		/// Power
		/// </summary> 
		QPower,

		/// <summary>
		/// Binary Shift Left
		/// </summary> 
		QShl,

		/// <summary>
		/// Binary Shift Right
		/// </summary> 
		QShr,

		/// <summary>
		/// Binary Shift Left Const
		/// </summary> 
		QShlConst,

		/// <summary>
		/// Binary Shift Right Const
		/// </summary> 
		QShrConst,
		
		/// <summary>
		/// Equal
		/// </summary> 
		QEqual,
		
		/// <summary>
		/// Not Equal
		/// </summary> 
		QNotEqual,
		
		/// <summary>
		/// Less Than
		/// </summary> 
		QLess,
		
		/// <summary>
		/// Less Than Or Equal
		/// </summary> 
		QLessEqual,
		
		/// <summary>
		/// Greater Than
		/// </summary> 
		QGreater,

		/// <summary>
		/// Greater Than Or Equal
		/// </summary> 
		QGreaterEqual,

		/// <summary>
		/// And
		/// </summary> 
		QAnd,

		/// <summary>
		/// Or
		/// </summary> 
		QOr,

		/// <summary>
		/// Xor
		/// </summary> 
		QXor,

		/// <summary>
		/// Adopt 
		/// </summary> 
		QAdopt,

		/// <summary>
		/// Assign 
		/// </summary> 
		QAssign,
		
		/// <summary>
		/// Free
		/// </summary> 
		QFree,

		/// <summary>
		/// Free A1
		/// </summary> 
		QFreeA1,

		/// <summary>
		/// Boolean As Quad
		/// </summary> 
		QBoolean,

		/// <summary>
		/// Byte As Quad
		/// </summary> 
		QByte,

		/// <summary>
		/// Short As Quad
		/// </summary> 
		QShort,

		/// <summary>
		/// Int As Quad
		/// </summary> 
		QInt,
		
		/// <summary>
		/// Convert Quad C0 Int64 as Result D0 Float
		/// </summary> 
		WStrD0,

		// More Duals

		/// <summary>
		/// Constant D0 Double
		/// </summary> 
		DConstD0,

		/// <summary>
		/// Constant D1 Double
		/// </summary> 
		DConstD1,
		
		/// <summary>
		/// Load D0 Double
		/// </summary> 
		DLoadD0,

		/// <summary>
		/// Load D0 Int64
		/// </summary>
		DLoadD0Int64,

		/// <summary>
		/// Load D1 Double
		/// </summary> 
		DLoadD1,
		
		/// <summary>
		/// Load D1 Int64
		/// </summary>
		DLoadD1Int64,

		/// <summary>
		/// Push D0 Double
		/// </summary> 
		DPushD0,

		/// <summary>
		/// Push D1 Double
		/// </summary> 
		DPushD1,
		
		/// <summary>
		/// Pop D0 Double
		/// </summary> 
		DPopD0,
		
		/// <summary>
		/// Pop D1 Double
		/// </summary> 
		DPopD1,

		/// <summary>
		/// Adopt 
		/// </summary> 
		DAdopt,

		/// <summary>
		/// Assign 
		/// </summary> 
		DAssign,
		
		/// <summary>
		/// Free
		/// </summary> 
		DFree,

		/// <summary>
		/// Free A1
		/// </summary> 
		DFreeA1,

		/// <summary>
		/// XChg C0 C1
		/// </summary> 
		XChg,

		/// <summary>
		/// Short Circuit And
		/// </summary> 
		ShortCircuitAnd,

		/// <summary>
		/// Short Circuit Or
		/// </summary> 
		ShortCircuitOr,

		/// <summary>
		/// Convert As Boolean
		/// </summary> 
		DValBoolean,

		/// <summary>
		/// Convert As Color 
		/// </summary> 
		DValColor,

		/// <summary>
		/// D -> A -> C (Convert Boolean D0 Float as Result C0)
		/// </summary> 
		WStrBoolean,

		/// <summary>
		/// D -> A -> C (Convert Color D0 Float as Result C0)
		/// </summary> 
		WStrColor,

		/// <summary>
		/// Clr Add
		/// </summary> 
		CAdd,
		
		/// <summary>
		/// Clr Sub
		/// </summary> 
		CSub,
		
		/// <summary>
		/// Clr Mult
		/// </summary> 
		CMult,

		// FOR-EACH-NEXT-LOOPS

		/// <summary>
		/// Initialize for-eachnext 
		/// </summary> 
		InitNext,
		
		/// <summary>
		/// Stop for-eachnext
		/// </summary> 
		InitStop,
		
		/// <summary>
		/// Enumerable 
		/// </summary> 
		EnumInit,
		
		/// <summary>
		/// Load A1 
		/// </summary> 
		EnumLoad,
		
		/// <summary>
		/// Next 
		/// </summary> 
		EnumNext,


		/// <summary>
		/// Fail 
		/// </summary> 
		Fail,

	}
}
