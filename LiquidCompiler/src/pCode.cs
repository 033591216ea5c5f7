namespace LiquidCompiler
{
	/// <summary>
	/// Instruction codes of the virtual machine. Values are part of the compiled program format, so
	/// existing numbers must not change and new codes go at the end.
	/// </summary>
	public enum pCode
	{
		None = 0,
		/// <summary>
		/// Halt shares 0 with None, so an unset or zero-filled code stream stops the machine.
		/// </summary>
		Halt = 0,

		Metadata = 1,

		// Memory Alloc/Free Operations

		Alloc = 2,
		DecrSP = 3,
		PointGlobal = 4,
		PointMacro = 5,
		PointBP = 6,
		PointSP = 7,
		PointMicro = 8,
		PointArray = 9,
		PointMatrix = 10,
		PointList = 11,
		PointHashTable = 12,

		// Object Memory Handling

		This = 13,
		Process = 14,
		New = 15,
		Copy = 16,
		Adopt = 17,
		Assign = 18,
		Free = 19,
		FreeA1 = 20,
		FreeOnErr = 21,
		Subclass = 22,
		ConvertAs = 23,
		CheckIs = 24,
		CheckIsNot = 25,

		// Integer Storage Operations

		ConstA0 = 26,
		ConstA1 = 27,
		LoadA0 = 28,
		LoadA1 = 29,
		/// <summary>
		/// Boolean turns a register integer into a truth value before a conditional jump or logical
		/// operation.
		/// </summary>
		Boolean = 30, // convert register integer to boolean

		StoreA0 = 31,
		StoreA1 = 32,
		MoveA0A1 = 33,
		MoveA1A0 = 34,
		PushA0 = 35,
		PushA0Obj = 36,
		PushA1 = 37,
		PushA1Obj = 38,
		PopA0 = 39,
		PopA1 = 40,
		MoveA0D0 = 41,
		MoveA1D1 = 42,

		// Integer Unary Operations

		NegA0 = 43,
		NegA1 = 44,
		NotA0 = 45,
		NotA1 = 46,
		IncA0 = 47,
		IncA1 = 48,
		DecA0 = 49,
		DecA1 = 50,
		Abs = 51,
		Sign = 52,

		// Integer Binary Operations

		Add = 53,
		Sub = 54,
		Mod = 55,
		Mult = 56,
		Div = 57,
		Power = 58,
		Shl = 59,
		Shr = 60,
		ShlConst = 61,
		ShrConst = 62,

		// Boolean Comparision Operations

		Equal = 63,
		NotEqual = 64,
		Less = 65,
		LessEqual = 66,
		Greater = 67,
		GreaterEqual = 68,

		// Boolean Logical Operations

		And = 69,
		Or = 70,
		Xor = 71,
		LNot = 72,
		LAnd = 73,
		LOr = 74,
		LXor = 75,

		// Fixed Point Storage Operations

		DConstD0Float = 76,
		DConstD1Float = 77,
		DLoadD0Float = 78,
		DLoadD0Int = 79,
		DLoadD1Float = 80,
		DLoadD1Int = 81,
		DStoreD0Float = 82,
		DStoreD1Float = 83,
		MoveD0D1 = 84,
		MoveD1D0 = 85,
		DPushD0Float = 86,
		DPushD1Float = 87,
		DPopD0Float = 88,
		DPopD1Float = 89,
		MoveD0A0 = 90,
		MoveD1A1 = 91,

		// Fixed Point Unary Operations

		DNegD0 = 92,
		DNegD1 = 93,
		DIncD0 = 94,
		DIncD1 = 95,
		DDecD0 = 96,
		DDecD1 = 97,
		DInt = 98,
		DAbs = 99,
		DSign = 100,
		DVal = 101,
		DFrac = 102,
		DCeiling = 103,
		DFloor = 104,
		DRound = 105,
		DTruncate = 106,
		DTan = 107,
		DTanh = 108,
		DAtan = 109,
		DCos = 110,
		DCosh = 111,
		DAcos = 112,
		DSin = 113,
		DSinh = 114,
		DAsin = 115,
		DExp = 116,
		DExp2 = 117,
		DExp10 = 118,
		DLog = 119,
		DLog2 = 120,
		DLog10 = 121,
		DSq = 122,
		DSqrt = 123,

		// Fixed Point Binary Operations

		DAdd = 124,
		DSub = 125,
		DMod = 126,
		DMult = 127,
		DDiv = 128,
		DPower = 129,

		// Fixed Point Comparision Operations

		DEqual = 130,
		DNotEqual = 131,
		DLess = 132,
		DLessEqual = 133,
		DGreater = 134,
		DGreaterEqual = 135,

		// String Operations

		WConstA0 = 136,
		WConstA1 = 137,
		WCloneA0 = 138,
		WCloneA1 = 139,
		WJoin = 140,
		WStrA0 = 141,
		WStrD0Float = 142,
		WAdopt = 143,
		WAssign = 144,
		WFree = 145,
		WFreeA1 = 146,
		WEqual = 147,
		WNotEqual = 148,
		WLess = 149,
		WGreater = 150,

		// Flow Control

		Jump = 151,
		JumpFalse = 152,
		JumpTrue = 153,
		Gosub = 154,
		Return = 155,

		// Stack Operations

		Stub = 156,
		Call = 157,
		VTable = 158,

		// Subclass Stack Operations

		StubClass = 159,
		CallClass = 160,
		VTableClass = 161,

		// Operating System

		API = 162,

		// Exceptions

		EndFunc = 163,
		Throw = 164,

		// Optimized Byte-Wide Integer Storage Operations

		Byte = 165,
		ByteA1 = 166,

		// Optimized Short-Wide Integer Storage Operations

		Short = 167,
		ShortA1 = 168,

		// Integer External Registers Operations

		MoveA0C0 = 169,
		MoveA1C1 = 170,
		MoveC0A0 = 171,
		MoveC1A1 = 172,
		MoveD0C0 = 173,
		MoveD1C1 = 174,
		MoveC0D0 = 175,
		MoveC1D1 = 176,
		MoveC0C1 = 177,
		MoveC1C0 = 178,

		// Optimized External Operations

		WStrC0 = 179,

		// Optimized 64-Bit Fixed Point Storage Operations

		QConstC0 = 180,
		QConstC1 = 181,
		QLoadC0 = 182,
		QLoadC0Int = 183,
		QLoadC1 = 184,
		QLoadC1Int = 185,
		QPushC0 = 186,
		QPushC1 = 187,
		QPopC0 = 188,
		QPopC1 = 189,

		// Optimized 64-Bit Fixed Point Unary Operations

		QNegC0 = 190,
		QNegC1 = 191,
		QNotC0 = 192,
		QNotC1 = 193,
		QIncC0 = 194,
		QIncC1 = 195,
		QDecC0 = 196,
		QDecC1 = 197,
		QAbs = 198,
		QSign = 199,

		// Optimized 64-Bit Fixed Point Binary Operations

		QAdd = 200,
		QSub = 201,
		QMod = 202,
		QMult = 203,
		QDiv = 204,
		QPower = 205,
		QShl = 206,
		QShr = 207,
		QShlConst = 208,
		QShrConst = 209,

		// Optimized 64-Bit Fixed Point Comparision Operations

		QEqual = 210,
		QNotEqual = 211,
		QLess = 212,
		QLessEqual = 213,
		QGreater = 214,
		QGreaterEqual = 215,
		QAnd = 216,
		QOr = 217,
		QXor = 218,

		// Optimized Native Data Operations

		QAdopt = 219,
		QAssign = 220,
		QFree = 221,
		QFreeA1 = 222,

		/// <summary>
		/// QBoolean, QByte, QShort and QInt narrow the 64-bit register value to the named width.
		/// </summary>
		QBoolean = 223,
		QByte = 224,
		QShort = 225,
		QInt = 226,

		WStrD0 = 227,

		/// <summary>
		/// These D codes come after the Float forms of the same operations and use D registers
		/// without the Float suffix.
		/// </summary>
		DConstD0 = 228,
		DConstD1 = 229,
		DLoadD0 = 230,
		DLoadD0Int64 = 231,
		DLoadD1 = 232,
		DLoadD1Int64 = 233,
		DPushD0 = 234,
		DPushD1 = 235,
		DPopD0 = 236,
		DPopD1 = 237,
		DAdopt = 238,
		DAssign = 239,
		DFree = 240,
		DFreeA1 = 241,

		/// <summary>
		/// The ShortCircuit codes skip evaluation of the right side once the left side decides the
		/// result.
		/// </summary>
		XChg = 242,
		ShortCircuitAnd = 243,
		ShortCircuitOr = 244,
		DValBoolean = 245,
		DValColor = 246,
		WStrBoolean = 247,
		WStrColor = 248,

		// In-Loop C-Style Operators

		CAdd = 249,
		CSub = 250,
		CMult = 251,

		// Loop Control Operations

		InitNext = 252,
		InitStop = 253,

		// Enumerator Operations

		EnumInit = 254,
		EnumLoad = 255,
		EnumNext = 256,

		// Null Reference Operations

		Fail = 257
	}
}
