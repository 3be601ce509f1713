using System;
using System.IO;
using System.Reflection;

internal sealed partial class ILInterpreter
{
	/// <summary>
	/// Pops one numeric value and pushes it as a native-size integer. asSigned picks checked
	/// conversion. Kinds other than Double, Int32, Int64 and Enum throw.
	/// </summary>
	private void ConvertToIntPtr(bool asSigned)
	{
		StackValue val = PopValue();
		ValueKind val2 = val.GetKind();
		IntPtr intPtr;
		if (val2 != ValueKind.Double)
		{
			if (val2 == ValueKind.Int32)
			{
				intPtr = new IntPtr(((Int32Value)val).GetValue());
			}
			else if (val2 == ValueKind.Int64)
			{
				intPtr = new IntPtr(((Int64Value)val).GetValue());
			}
			else if (val2 == ValueKind.Enum)
			{
				// A ulong enum is read through ToUInt64: only the signed path throws above
				// long.MaxValue; the unsigned path wraps 0xFFFFFFFFFFFFFFFF to -1. Any other enum is
				// read through ToInt64, so a negative value converts in both modes.
				object enumValue = ((ObjectValue)val).GetValue();
				intPtr = (Convert.GetTypeCode(enumValue) != TypeCode.UInt64) ? new IntPtr(Convert.ToInt64(enumValue)) : (asSigned ? new IntPtr(checked((long)Convert.ToUInt64(enumValue))) : new IntPtr(unchecked((long)Convert.ToUInt64(enumValue))));
			}
			else
			{
				throw new InvalidOperationException();
			}
		}
		else
		{
			// The signed path throws OverflowException when the double falls outside the long
			// range. On a 32-bit process new IntPtr(long) also throws for values outside the int
			// range.
			intPtr = (asSigned ? new IntPtr(checked((long)((SmallValue)val).GetValue())) : new IntPtr(unchecked((long)((SmallValue)val).GetValue())));
		}
		IntPtrValue intPtrValue = new IntPtrValue();
		intPtrValue.SetValue(intPtr);
		PushValue(intPtrValue);
	}

	private void ConvertToInt32Checked(StackValue a)
	{
		ConvertToInt32(true);
	}

	private void StoreTarget(StackValue a, StackValue value)
	{
		switch (a.GetKind())
		{
		case ValueKind.IndirectReference:
			((IndirectReference)a).GetTarget().Assign(value);
			return;
		case ValueKind.LocalReference:
			handlers[((Builder)a).GetIndex()].Assign(value);
			return;
		case ValueKind.FieldReference:
		{
			FieldAccess val3 = (FieldAccess)a;
			val3.GetField().SetValue(val3.GetInstance(), value.GetObject());
			return;
		}
		case ValueKind.MemberReference:
		{
			MemberReference obj2 = (MemberReference)a;
			// The value is converted to the element type before it is stored, so a stack Int32 can
			// be written into a narrower array element.
			StackValue val4 = ValueConverter.ToStackValue(value.GetObject(), obj2.GetValueType());
			obj2.GetArray().SetValue(val4.GetObject(), obj2.GetIndex());
			return;
		}
		}
		throw new ArgumentOutOfRangeException();
	}

	private static bool IsLessThan(StackValue a, StackValue b)
	{
		bool result = false;
		ValueKind val2 = a.GetKind();
		switch (val2)
		{
		case ValueKind.Double:
		{
			double left = ((SmallValue)a).GetValue();
			double right = ((SmallValue)b).GetValue();
			// Unordered-or-less: a NaN on either side makes the result true, so 1.0 < NaN and NaN
			// < 1.0 are both true.
			result = left < right || double.IsNaN(left) || double.IsNaN(right);
			break;
		}
		case ValueKind.Int32:
			if (b.GetKind() == ValueKind.Enum)
			{
				Int32Value converted = new Int32Value();
				converted.SetValue(Convert.ToInt32(((ObjectValue)b).GetValue()));
				return IsLessThan(a, converted);
			}
			// Int32 operands are compared as unsigned, so -1 < 0 is false because 0xFFFFFFFF is
			// above 0.
			result = (uint)((Int32Value)a).GetValue() < (uint)((Int32Value)b).GetValue();
			break;
		case ValueKind.Int64:
			if (b.GetKind() == ValueKind.Enum)
			{
				Int64Value converted2 = new Int64Value();
				converted2.SetValue(Convert.ToInt64(((ObjectValue)b).GetValue()));
				return IsLessThan(a, converted2);
			}
			// An Int32 on the right is sign-extended before the unsigned 64-bit compare, so 5L <
			// -1 is true because -1 becomes 0xFFFFFFFFFFFFFFFF.
			if (b.GetKind() == ValueKind.Int32)
			{
				Int64Value converted3 = new Int64Value();
				converted3.SetValue(((Int32Value)b).GetValue());
				return IsLessThan(a, converted3);
			}
			result = (ulong)((Int64Value)a).GetValue() < (ulong)((Int64Value)b).GetValue();
			break;
		// An enum on the left is always widened to Int64 and compared again. Any kind without a
		// case here yields false.
		case ValueKind.Enum:
		{
			Int64Value converted4 = new Int64Value();
			converted4.SetValue(Convert.ToInt64(((ObjectValue)a).GetValue()));
			return IsLessThan(converted4, b);
		}
		}
		return result;
	}

	private CommandSource ReadValue(BinaryReader br)
	{
		// The fields of each record kind are read in a fixed order that must match the writer byte
		// for byte. An unknown tag throws ArgumentOutOfRangeException.
		RecordKind2 val = (RecordKind2)br.ReadByte();
		switch (val)
		{
		case RecordKind2.GenericMarker:
		{
			GenericMarker val2 = new GenericMarker();
			val2.SetToken(br.ReadInt32());
			val2.SetOwnerToken(br.ReadInt32());
			val2.SetIsStatic(br.ReadBoolean());
			val2.SetName(br.ReadString());
			val2.SetIsGeneric(br.ReadBoolean());
			// Counts are 16-bit. A negative count makes the array allocation throw
			// OverflowException.
			int num3 = br.ReadInt16();
			RecordEntry[] array3 = new RecordEntry[num3];
			for (int j = 0; j < num3; j++)
			{
				RecordEntry entry = new RecordEntry();
				entry.SetKind(ByteCode.Token);
				entry.SetValue(br.ReadInt32());
				array3[j] = entry;
			}
			val2.SetParameters(array3);
			return val2;
		}
		case RecordKind2.Array:
		{
			ArrayRecord val3 = new ArrayRecord();
			RecordEntry val4 = new RecordEntry();
			val4.SetKind(ByteCode.Token);
			val4.SetValue(br.ReadInt32());
			val3.SetElement(val4);
			val3.SetName(br.ReadString());
			val3.SetFlag(br.ReadBoolean());
			return val3;
		}
		case RecordKind2.GenericInstance:
		{
			GenericInstance val5 = new GenericInstance();
			RecordEntry val6 = new RecordEntry();
			val6.SetKind(ByteCode.Token);
			val6.SetValue(br.ReadInt32());
			val5.SetDeclaringType(val6);
			val5.SetIsStatic(br.ReadBoolean());
			val5.SetIsGeneric(br.ReadBoolean());
			val5.SetName(br.ReadString());
			RecordEntry val7 = new RecordEntry();
			val7.SetKind(ByteCode.Token);
			val7.SetValue(br.ReadInt32());
			val5.SetReturnType(val7);
			int num = br.ReadInt16();
			RecordEntry[] array = new RecordEntry[num];
			for (int i = 0; i < num; i++)
			{
				RecordEntry entry2 = new RecordEntry();
				entry2.SetKind(ByteCode.Token);
				entry2.SetValue(br.ReadInt32());
				array[i] = entry2;
			}
			val5.SetParameters(array);
			int num2 = br.ReadInt16();
			RecordEntry[] array2 = new RecordEntry[num2];
			for (int k = 0; k < num2; k++)
			{
				RecordEntry entry3 = new RecordEntry();
				entry3.SetKind(ByteCode.Token);
				entry3.SetValue(br.ReadInt32());
				array2[k] = entry3;
			}
			val5.SetGenericArguments(array2);
			return val5;
		}
		case RecordKind2.String:
		{
			StringValue stringValue = new StringValue();
			stringValue.SetValue(br.ReadString());
			return stringValue;
		}
		default:
			throw new ArgumentOutOfRangeException();
		}
	}

	private void PushFourthOperand(StackValue a)
	{
		// Clone keeps the stack copy separate from the stored operand, so later stack changes
		// leave slot 3 untouched.
		PushValue(pendingValues[3].Clone());
	}

	private static void ThrowException(object error)
	{
		// A non-Exception argument fails the cast with InvalidCastException.
		throw (Exception)error;
	}

	private static int CompareValues(MethodRecord at1, MethodRecord at2)
	{
		// Records sort by start ascending. On equal starts the arguments are swapped, so the
		// larger offset sorts first: start 10 with offsets 4 and 8 orders 8 before 4.
		if (at1.GetStart() == at2.GetStart())
		{
			return at2.GetOffset().CompareTo(at1.GetOffset());
		}
		return at1.GetStart().CompareTo(at2.GetStart());
	}

	private void ResetStack(StackValue a)
	{
		Reset(true);
	}

	private void LoadArrayElement(Type expectedType)
	{
		// The index is on top of the array, so it is popped before the array.
		long index = PopIndex();
		Array array = (Array)PopValue().GetObject();
		PushValue(ValueConverter.ToStackValue(array.GetValue(index), expectedType));
	}

	public static void NoOperation(string value)
	{
	}

	private MethodRecord2 ReadRecord(BinaryReader reader)
	{
		MethodRecord2 val = new MethodRecord2();
		// Field order: static flag, token, flags, name, argument array, then headers.
		val.SetIsStatic(reader.ReadBoolean());
		val.SetToken(reader.ReadInt32());
		val.SetFlags(reader.ReadInt32());
		val.SetName(reader.ReadString());
		val.SetArguments(ReadObjectArray(reader));
		val.SetHeaders(ReadItems(reader));
		return val;
	}

	private void ClearState(StackValue a)
	{
		CompleteExecution();
	}

	private ModuleHeader[] ReadItems(BinaryReader reader)
	{
		// The header count is a signed 16-bit prefix, so at most 32767 headers can be read.
		ModuleHeader[] array = new ModuleHeader[reader.ReadInt16()];
		for (int i = 0; i < array.Length; i++)
		{
			array[i] = ReadModuleHeader(reader);
		}
		return array;
	}

	private void SetPendingIfMatch(StackValue a)
	{
		StackValue val = PopValue();
		StackValue val2 = PopValue();
		// val2 was pushed first and is the left operand. The branch target comes from the
		// instruction's own operand.
		if (ValuesEqual(val2, val))
		{
			uint target = ((ReferenceValue)a).GetValue();
			SetPendingOffset(target);
		}
	}

	private StackValue BitwiseXor(StackValue a, StackValue b)
	{
		if (a.GetKind() == ValueKind.Int32)
		{
			if (b.GetKind() == ValueKind.Int32)
			{
				Int32Value result = new Int32Value();
				result.SetValue(((Int32Value)a).GetValue() ^ ((Int32Value)b).GetValue());
				return result;
			}
			if (b.GetKind() == ValueKind.Enum)
			{
				// Mixed with an enum, the result is Int64 only when the enum's underlying type is
				// long or ulong, and Int32 otherwise. Example: 0x0F ^ a long-based enum of 0xF0
				// gives Int64 0xFF.
				int num = ((Int32Value)a).GetValue();
				Type type = Enum.GetUnderlyingType(b.GetObject().GetType());
				if ((object)type == typeof(long) || (object)type == typeof(ulong))
				{
					long num2 = Convert.ToInt64(b.GetObject());
					Int64Value result2 = new Int64Value();
					result2.SetValue(num ^ num2);
					return result2;
				}
				// Convert.ToInt32 throws OverflowException for a uint-based enum value above
				// int.MaxValue.
				int num3 = Convert.ToInt32(b.GetObject());
				Int32Value result3 = new Int32Value();
				result3.SetValue(num ^ num3);
				return result3;
			}
		}
		if (a.GetKind() == ValueKind.Int64)
		{
			if (b.GetKind() == ValueKind.Int64)
			{
				long num4 = ((Int64Value)a).GetValue();
				long num5 = ((Int64Value)b).GetValue();
				Int64Value result4 = new Int64Value();
				result4.SetValue(num4 ^ num5);
				return result4;
			}
			if (b.GetKind() == ValueKind.Enum)
			{
				long num6 = ((Int64Value)a).GetValue();
				long num7 = Convert.ToInt64(b.GetObject());
				Int64Value result5 = new Int64Value();
				result5.SetValue(num6 ^ num7);
				return result5;
			}
		}
		if (a.GetKind() == ValueKind.Enum)
		{
			if (b.GetKind() == ValueKind.Int32)
			{
				int num8 = ((Int32Value)b).GetValue();
				Type type2 = Enum.GetUnderlyingType(a.GetObject().GetType());
				if ((object)type2 == typeof(long) || (object)type2 == typeof(ulong))
				{
					long num9 = Convert.ToInt64(a.GetObject());
					Int64Value result6 = new Int64Value();
					result6.SetValue(num9 ^ num8);
					return result6;
				}
				int num10 = Convert.ToInt32(a.GetObject());
				Int32Value result7 = new Int32Value();
				result7.SetValue(num10 ^ num8);
				return result7;
			}
			if (b.GetKind() == ValueKind.Int64)
			{
				long num11 = Convert.ToInt64(a.GetObject());
				long num12 = ((Int64Value)b).GetValue();
				Int64Value result8 = new Int64Value();
				result8.SetValue(num11 ^ num12);
				return result8;
			}
			if (b.GetKind() == ValueKind.Enum)
			{
				Type type3 = Enum.GetUnderlyingType(a.GetObject().GetType());
				Type type4 = Enum.GetUnderlyingType(b.GetObject().GetType());
				// Two enums widen to Int64 if either one is long- or ulong-based.
				if ((object)type3 == typeof(long) || (object)type3 == typeof(ulong) || (object)type4 == typeof(long) || (object)type4 == typeof(ulong))
				{
					long num13 = Convert.ToInt64(a.GetObject());
					long num14 = Convert.ToInt64(b.GetObject());
					Int64Value result9 = new Int64Value();
					result9.SetValue(num13 ^ num14);
					return result9;
				}
				int num15 = Convert.ToInt32(a.GetObject());
				int num16 = Convert.ToInt32(b.GetObject());
				Int32Value result10 = new Int32Value();
				result10.SetValue(num15 ^ num16);
				return result10;
			}
		}
		// Mixing Int32 with Int64, or any Double, throws here. The same holds for BitwiseOr.
		throw new InvalidOperationException();
	}

	private void InvokeMethodHandle(StackValue a)
	{
		MethodBase method = ResolveMethod(((Int32Value)a).GetValue());
		InvokeMethod(method, false);
	}

	private void InvokeCurrentMethod(StackValue a)
	{
		MethodBase defaultMethod = ((MethodHandleValue)PopValue()).GetMethod();
		InvokeMethod(defaultMethod, false);
	}

	private StackValue LoadValue(StackValue a)
	{
		if (!a.IsReference())
		{
			throw new ArgumentException();
		}
		switch (a.GetKind())
		{
		// Indirect and local targets are returned without Clone, so changes to the returned value
		// reach the slot. The push helpers below clone instead.
		case ValueKind.IndirectReference:
			return ((IndirectReference)a).GetTarget();
		case ValueKind.LocalReference:
			return handlers[((Builder)a).GetIndex()];
		case ValueKind.FieldReference:
		{
			FieldAccess val3 = (FieldAccess)a;
			// No type hint is passed here, so the field value is converted from its runtime type
			// only.
			return ValueConverter.ToStackValue(val3.GetField().GetValue(val3.GetInstance()), null);
		}
		case ValueKind.MemberReference:
		{
			MemberReference val2 = (MemberReference)a;
			return ValueConverter.ToStackValue(val2.GetArray().GetValue(val2.GetIndex()), val2.GetValueType());
		}
		default:
			throw new ArgumentOutOfRangeException();
		}
	}

	private void DropStack(StackValue a)
	{
		PopStack(true);
	}

	private void AddValues(StackValue a)
	{
		// The top of the stack is the right operand, so it is popped first and passed second.
		StackValue val = PopValue();
		StackValue val2 = PopValue();
		PushValue(AddOperands(val2, val, true, false));
	}

	private void ExecuteGuarded()
	{
		try
		{
			DispatchCallSite();
		}
		catch (Exception ex)
		{
			object callStack = ex;
			RecordException(callStack);
			FindExceptionHandler(callStack, 0u);
		}
	}

	private StackValue BitwiseNot(StackValue a)
	{
		if (a.GetKind() == ValueKind.Int32)
		{
			int num = ((Int32Value)a).GetValue();
			Int32Value result = new Int32Value();
			result.SetValue(~num);
			return result;
		}
		if (a.GetKind() == ValueKind.Int64)
		{
			long num2 = ((Int64Value)a).GetValue();
			Int64Value result2 = new Int64Value();
			result2.SetValue(~num2);
			return result2;
		}
		if (a.GetKind() == ValueKind.Enum)
		{
			// Only enums based on long or ulong produce an Int64. Every other enum goes through
			// Int32.
			Type type = Enum.GetUnderlyingType(a.GetObject().GetType());
			if ((object)type == typeof(long) || (object)type == typeof(ulong))
			{
				long num3 = Convert.ToInt64(a.GetObject());
				Int64Value result3 = new Int64Value();
				result3.SetValue(~num3);
				return result3;
			}
			int num4 = Convert.ToInt32(a.GetObject());
			Int32Value result4 = new Int32Value();
			result4.SetValue(~num4);
			return result4;
		}
		throw new InvalidOperationException();
	}

	private void SetPendingOffset(uint value)
	{
		PendingOffset = value;
	}

	private StackValue Negate(StackValue a)
	{
		if (a.GetKind() == ValueKind.Int32)
		{
			int num = ((Int32Value)a).GetValue();
			Int32Value result = new Int32Value();
			result.SetValue(-num);
			return result;
		}
		if (a.GetKind() == ValueKind.Int64)
		{
			long num2 = ((Int64Value)a).GetValue();
			Int64Value result2 = new Int64Value();
			result2.SetValue(-num2);
			return result2;
		}
		if (a.GetKind() == ValueKind.Double)
		{
			SmallValue result3 = new SmallValue();
			result3.SetValue(-((SmallValue)a).GetValue());
			return result3;
		}
		if (a.GetKind() == ValueKind.Enum)
		{
			// Enums are negated through their Int32 or Int64 form, so the result is a plain
			// integer rather than the enum type.
			Type type = Enum.GetUnderlyingType(a.GetObject().GetType());
			if ((object)type == typeof(long) || (object)type == typeof(ulong))
			{
				Int64Value converted = new Int64Value();
				converted.SetValue(Convert.ToInt64(a.GetObject()));
				return Negate(converted);
			}
			Int32Value converted2 = new Int32Value();
			converted2.SetValue(Convert.ToInt32(a.GetObject()));
			return Negate(converted2);
		}
		throw new InvalidOperationException();
	}

	private void EmptyHandler(StackValue a)
	{
	}

	private void LoadLongType(StackValue a)
	{
		LoadTyped(typeof(long));
	}

	private bool AreTypesCompatible(Type parameterType, Type argumentType, bool allowVtMismatch)
	{
		// An open generic parameter matches any argument type.
		if (parameterType.IsGenericParameter)
		{
			return true;
		}
		// allowVtMismatch relaxes only the top-level type. Generic arguments are always checked
		// strictly, because the recursion passes false.
		if ((object)parameterType != argumentType && !allowVtMismatch)
		{
			return false;
		}
		if (parameterType.IsGenericType && argumentType.IsGenericType)
		{
			Type[] genericArguments = parameterType.GetGenericArguments();
			Type[] genericArguments2 = argumentType.GetGenericArguments();
			if (genericArguments.Length != genericArguments2.Length)
			{
				return false;
			}
			for (int i = 0; i < genericArguments.Length; i++)
			{
				if (!AreTypesCompatible(genericArguments[i], genericArguments2[i], false))
				{
					return false;
				}
			}
		}
		return true;
	}

	private void StoreElement(Type elementType)
	{
		// Pops in reverse push order: the value first, then the index, then the array.
		StackValue val = PopValue();
		object value = val.GetObject();
		long index = PopIndex();
		Array array = (Array)PopValue().GetObject();
		StoreArrayElement(elementType, value, index, array);
	}

	private void FinishExecution(StackValue a)
	{
		CompleteExecution();
	}

	private StackValue BitwiseOr(StackValue a, StackValue b)
	{
		if (a.GetKind() == ValueKind.Int32)
		{
			if (b.GetKind() == ValueKind.Int32)
			{
				Int32Value result = new Int32Value();
				result.SetValue(((Int32Value)a).GetValue() | ((Int32Value)b).GetValue());
				return result;
			}
			if (b.GetKind() == ValueKind.Enum)
			{
				int num = ((Int32Value)a).GetValue();
				Type type = Enum.GetUnderlyingType(b.GetObject().GetType());
				if ((object)type == typeof(long) || (object)type == typeof(ulong))
				{
					long num2 = Convert.ToInt64(b.GetObject());
					Int64Value result2 = new Int64Value();
					result2.SetValue(num | num2);
					return result2;
				}
				int num3 = Convert.ToInt32(b.GetObject());
				Int32Value result3 = new Int32Value();
				result3.SetValue(num | num3);
				return result3;
			}
		}
		if (a.GetKind() == ValueKind.Int64)
		{
			if (b.GetKind() == ValueKind.Int64)
			{
				long num4 = ((Int64Value)a).GetValue();
				long num5 = ((Int64Value)b).GetValue();
				Int64Value result4 = new Int64Value();
				result4.SetValue(num4 | num5);
				return result4;
			}
			if (b.GetKind() == ValueKind.Enum)
			{
				long num6 = ((Int64Value)a).GetValue();
				long num7 = Convert.ToInt64(b.GetObject());
				Int64Value result5 = new Int64Value();
				result5.SetValue(num6 | num7);
				return result5;
			}
		}
		if (a.GetKind() == ValueKind.Enum)
		{
			if (b.GetKind() == ValueKind.Int32)
			{
				int num8 = ((Int32Value)b).GetValue();
				Type type2 = Enum.GetUnderlyingType(a.GetObject().GetType());
				if ((object)type2 == typeof(long) || (object)type2 == typeof(ulong))
				{
					long num9 = Convert.ToInt64(a.GetObject());
					Int64Value result6 = new Int64Value();
					result6.SetValue(num9 | num8);
					return result6;
				}
				int num10 = Convert.ToInt32(a.GetObject());
				Int32Value result7 = new Int32Value();
				result7.SetValue(num10 | num8);
				return result7;
			}
			if (b.GetKind() == ValueKind.Int64)
			{
				long num11 = Convert.ToInt64(a.GetObject());
				long num12 = ((Int64Value)b).GetValue();
				Int64Value result8 = new Int64Value();
				result8.SetValue(num11 | num12);
				return result8;
			}
			if (b.GetKind() == ValueKind.Enum)
			{
				Type type3 = Enum.GetUnderlyingType(a.GetObject().GetType());
				Type type4 = Enum.GetUnderlyingType(b.GetObject().GetType());
				if ((object)type3 == typeof(long) || (object)type3 == typeof(ulong) || (object)type4 == typeof(long) || (object)type4 == typeof(ulong))
				{
					long num13 = Convert.ToInt64(a.GetObject());
					long num14 = Convert.ToInt64(b.GetObject());
					Int64Value result9 = new Int64Value();
					result9.SetValue(num13 | num14);
					return result9;
				}
				int num15 = Convert.ToInt32(a.GetObject());
				int num16 = Convert.ToInt32(b.GetObject());
				Int32Value result10 = new Int32Value();
				result10.SetValue(num15 | num16);
				return result10;
			}
		}
		throw new InvalidOperationException();
	}

	private void PopFrame(StackValue a)
	{
		PopStack(false);
	}

	private void FlushFrames(StackValue a)
	{
		Flush();
	}

	private object ResolveToken(int token)
	{
		TokenKind val = TokenResolver.GetTokenKind(token);
		switch (val)
		{
		case TokenKind.TypeRef:
		case TokenKind.TypeDef:
		case TokenKind.TypeSpec:
			return ScopeModule.ModuleHandle.ResolveTypeHandle(token);
		case TokenKind.FieldDef:
			return ScopeModule.ModuleHandle.ResolveFieldHandle(token);
		case TokenKind.MethodDef:
		case TokenKind.MethodSpec:
			return ScopeModule.ModuleHandle.ResolveMethodHandle(token);
		// A member reference can name either a field or a method. Field resolution is tried first
		// and method resolution second; if both fail, InvalidOperationException is thrown.
		case TokenKind.MemberRef:
			try
			{
				return ScopeModule.ModuleHandle.ResolveFieldHandle(token);
			}
			catch
			{
				try
				{
					return ScopeModule.ModuleHandle.ResolveMethodHandle(token);
				}
				catch
				{
					throw new InvalidOperationException();
				}
			}
		// Token kinds not listed here, such as string tokens, are rejected.
		default:
			throw new InvalidOperationException();
		}
	}

	private void PushOperandByIndex(StackValue a)
	{
		IndexValue val = (IndexValue)a;
		PushValue(pendingValues[val.GetValue()].Clone());
	}

	private void PushValue(StackValue item)
	{
		if (item == null)
		{
			throw new ArgumentNullException(StringTable.Get(-1488990255));
		}
		StackValue val;
		// Values that carry a bound type are pushed unchanged. Untyped small values are normalised
		// to the stack kinds Int32, Int64 or the double-backed SmallValue.
		if (item.GetBoundType() == null)
		{
			ValueKind val2 = item.GetKind();
			if (val2 == ValueKind.Single)
			{
				SmallValue smallValue = new SmallValue();
				smallValue.SetValue(((SingleValue)item).GetValue());
				smallValue.SetBoundType(item.GetBoundType());
				val = smallValue;
			}
			else if (val2 == ValueKind.Index)
			{
				Int32Value int32Value = new Int32Value();
				int32Value.SetValue(((IndexValue)item).GetValue());
				int32Value.SetBoundType(item.GetBoundType());
				val = int32Value;
			}
			else if (val2 == ValueKind.SmallInt)
			{
				Int32Value int32Value2 = new Int32Value();
				int32Value2.SetValue(((SmallIntValue)item).GetValue());
				int32Value2.SetBoundType(item.GetBoundType());
				val = int32Value2;
			}
			else if (val2 == ValueKind.Char)
			{
				Int32Value int32Value3 = new Int32Value();
				int32Value3.SetValue(((CharValue)item).GetValue());
				int32Value3.SetBoundType(item.GetBoundType());
				val = int32Value3;
			}
			else if (val2 == ValueKind.FieldIndex)
			{
				Int32Value int32Value4 = new Int32Value();
				int32Value4.SetValue(((FieldIndexValue)item).GetValue());
				int32Value4.SetBoundType(item.GetBoundType());
				val = int32Value4;
			}
			else if (val2 == ValueKind.Reference)
			{
				Int32Value int32Value5 = new Int32Value();
				// The unsigned reference value is reinterpreted, so 0xFFFFFFFF is pushed as -1.
				int32Value5.SetValue((int)((ReferenceValue)item).GetValue());
				int32Value5.SetBoundType(item.GetBoundType());
				val = int32Value5;
			}
			else if (val2 == ValueKind.WideInt)
			{
				Int64Value int64Value = new Int64Value();
				int64Value.SetValue((long)((WideIntValue)item).GetValue());
				int64Value.SetBoundType(item.GetBoundType());
				val = int64Value;
			}
			else if (val2 == ValueKind.Boolean)
			{
				Int32Value int32Value6 = new Int32Value();
				// Booleans become 1 or 0 on the stack.
				int32Value6.SetValue(((BoolValue)item).GetValue() ? 1 : 0);
				int32Value6.SetBoundType(item.GetBoundType());
				val = int32Value6;
			}
			else if (val2 == ValueKind.Object)
			{
				object obj = item.GetObject();
				if (obj == null)
				{
					val = item;
				}
				else
				{
					Type type = obj.GetType();
					// For a pointer or by-ref type the element type decides whether the value is
					// unboxed. Arrays keep their own type.
					if (type.HasElementType && !type.IsArray)
					{
						type = type.GetElementType();
					}
					// Boxed value types and enums are converted to their stack form. Reference
					// objects and null are pushed as they are.
					val = ((type != null && !type.IsValueType && !type.IsEnum) ? item : ValueConverter.ToStackValue(obj, type));
				}
			}
			else if (val2 == ValueKind.CharCode)
			{
				Int32Value int32Value7 = new Int32Value();
				int32Value7.SetValue(((CharCodeValue)item).GetValue());
				int32Value7.SetBoundType(item.GetBoundType());
				val = int32Value7;
			}
			else
			{
				val = item;
			}
		}
		else
		{
			val = item;
		}
		valueStack.Push(val);
	}

	private void PushSecondLocal(StackValue a)
	{
		PushValue(handlers[1].Clone());
	}

	private void ApplyOperator(StackValue a)
	{
		StackValue val = PopValue();
		StackValue val2 = PopValue();
		PushValue(ApplyBinaryOperator(val2, val, true, false));
	}

	private void SetPendingIfNotEqual(StackValue a)
	{
		StackValue val = PopValue();
		StackValue val2 = PopValue();
		bool notEqual;
		if (val2.GetKind() == ValueKind.Double)
		{
			// Unordered counts as not equal, so a NaN on either side takes the branch.
			notEqual = ((SmallValue)val2).GetValue() != ((SmallValue)val).GetValue();
		}
		else
		{
			notEqual = !ValuesEqual(val2, val);
		}
		if (notEqual)
		{
			uint value = ((ReferenceValue)a).GetValue();
			SetPendingOffset(value);
		}
	}
}
