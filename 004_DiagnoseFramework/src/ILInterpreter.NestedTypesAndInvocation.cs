/*
 * Holds the nested helper types and a set of opcode handlers for a stack-based interpreter, plus
 * the helpers they use. Most handlers take a StackValue operand and work on shared state: the
 * value stack, the local slots in handlers, and the stack of continuations. Arithmetic and
 * conversion helpers switch on the ValueKind of popped values, widen enum values through their
 * underlying type, and push new Int32Value or Int64Value results. Branching handlers do not jump
 * at once; they pass a target offset to SetPendingOffset. Calls go either through reflection in
 * InvokeMethod or through a DynamicMethod built by CreateInvoker, and two readers parse records
 * from a BinaryReader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;

internal sealed partial class ILInterpreter
{
    /// <summary>
    /// Signature shared by the opcode handlers; the argument is the instruction's decoded operand,
    /// which some handlers ignore.
    /// </summary>
    private delegate void OperandAction(StackValue obj);

    /// <summary>
    /// Signature of the delegate that CreateInvoker emits: the target instance (unused for static
    /// methods and constructors) and the packed argument array, with by-ref results written back
    /// into that array.
    /// </summary>
    private delegate object MethodInvoker(object obj, object[] arguments);

    /// <summary>
    /// Composite key of a method and a boolean flag; two keys are equal only when they hold the
    /// very same MethodBase reference and the same flag.
    /// </summary>
    private struct MethodKey
    {
        private MethodBase method;

        private bool flag;

        public MethodBase GetMethod()
        {
            return this.method;
        }

        public void SetMethod(MethodBase obj)
        {
            this.method = obj;
        }

        public bool GetFlag()
        {
            return this.flag;
        }

        public void SetFlag(bool obj)
        {
            this.flag = obj;
        }

        public override int GetHashCode()
        {
            // XOR of both hashes, so equal keys hash alike; this throws if no method has been set.
            return this.GetMethod().GetHashCode() ^ this.GetFlag().GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (obj is ILInterpreter.MethodKey)
            {
                ILInterpreter.MethodKey other = (ILInterpreter.MethodKey)obj;
                // Compares by reference rather than by MethodBase.Equals, so two distinct
                // MethodBase objects for one method give unequal keys.
                return (object)this.GetMethod() == (object)other.GetMethod() && this.GetFlag() == other.GetFlag();
            }
            return false;
        }
    }


    /// <summary>
    /// Pairs a name string with a Type.
    /// </summary>
    private sealed class NamedType
    {
        private string name;

        private Type targetType;

        public string GetName()
        {
            return this.name;
        }

        public void SetName(string Value)
        {
            this.name = Value;
        }

        public Type GetTargetType()
        {
            return this.targetType;
        }

        public void SetTargetType(Type Value)
        {
            this.targetType = Value;
        }
    }


    /// <summary>
    /// Ties a CommandDescriptor to the OperandAction that runs it; both fields are public and set
    /// only through the constructor.
    /// </summary>
    private sealed class Binding
    {
        public CommandDescriptor owner;

        public ILInterpreter.OperandAction handler;

        public Binding(CommandDescriptor cDef, ILInterpreter.OperandAction action)
        {
            this.owner = cDef;
            this.handler = action;
        }
    }


    /// <summary>
    /// Orders key/value pairs by the supplied comparison on their values and breaks ties by key in
    /// descending order.
    /// </summary>
    private sealed class PairComparer<T> : IComparer<KeyValuePair<int, T>>
    {
        private readonly Comparison<T> comparison;

        public PairComparer(Comparison<T> comparison)
        {
            this.comparison = comparison;
        }

        public int Compare(KeyValuePair<int, T> x, KeyValuePair<int, T> y)
        {
            int num = this.comparison(x.Value, y.Value);
            int result;
            if (num == 0)
            {
                // The arguments are swapped so that a larger key sorts first; for equal values
                // with keys 1 and 3, Compare(key 1, key 3) returns Compare(3, 1) = 1, placing key
                // 3 first.
                result = Comparer<int>.Default.Compare(y.Key, x.Key);
            }
            else
            {
                result = num;
            }
            return result;
        }
    }

    /// <summary>
    /// A saved resume point: the offset to continue at and an optional value, which
    /// ResumeContinuation pushes back onto the stack.
    /// </summary>
    private sealed class Continuation
    {
        private uint offset;

        private object value;

        public uint GetOffset()
        {
            return this.offset;
        }

        public void SetOffset(uint Value)
        {
            this.offset = Value;
        }

        public object GetValue()
        {
            return this.value;
        }

        public void SetValue(object Value)
        {
            this.value = Value;
        }
    }


    /// <summary>
    /// Bitwise AND of two stack values, accepting Int32, Int64 and Enum kinds; the result is 64-bit
    /// whenever either side is Int64 or an enum with a long or ulong underlying type, and otherwise
    /// 32-bit.
    /// </summary>
    private StackValue AndValues(StackValue a, StackValue b)
    {
        StackValue result;
        switch (a.GetKind())
        {
            case ValueKind.Int32:
                switch (b.GetKind())
                {
                    case ValueKind.Int32:
                    {
                        int value = ((Int32Value)a).GetValue();
                        int value2 = ((Int32Value)b).GetValue();
                        Int32Value obj = new Int32Value();
                        obj.SetValue(value & value2);
                        result = obj;
                        break;
                    }
                    case ValueKind.Enum:
                    {
                        int value5 = ((Int32Value)a).GetValue();
                        Type underlyingType = Enum.GetUnderlyingType(b.GetObject().GetType());
                        if (underlyingType == typeof(long) || underlyingType == typeof(ulong))
                        {
                            long y = Convert.ToInt64(b.GetObject());
                            Int64Value obj = new Int64Value();
                            obj.SetValue((long)value5 & y);
                            result = obj;
                        }
                        else
                        {
                            // Convert.ToInt32 throws OverflowException for a uint-based enum above
                            // int.MaxValue.
                            int y2 = Convert.ToInt32(b.GetObject());
                            Int32Value obj2 = new Int32Value();
                            obj2.SetValue(value5 & y2);
                            result = obj2;
                        }
                        break;
                    }
                    // Mixing Int32 with Int64, or any other kind, throws
                    // InvalidOperationException.
                    default:
                        throw new InvalidOperationException();
                }
                return result;
            case ValueKind.Int64:
                switch (b.GetKind())
                {
                    case ValueKind.Int64:
                    {
                        long num2 = ((Int64Value)a).GetValue();
                        long value7 = ((Int64Value)b).GetValue();
                        Int64Value obj = new Int64Value();
                        obj.SetValue(num2 & value7);
                        result = obj;
                        break;
                    }
                    case ValueKind.Enum:
                    {
                        long num3 = ((Int64Value)a).GetValue();
                        // Convert.ToInt64 throws OverflowException for a ulong enum above
                        // long.MaxValue.
                        long y3 = Convert.ToInt64(b.GetObject());
                        Int64Value obj = new Int64Value();
                        obj.SetValue(num3 & y3);
                        result = obj;
                        break;
                    }
                    default:
                        throw new InvalidOperationException();
                }
                return result;
            case ValueKind.Enum:
                switch (b.GetKind())
                {
                    case ValueKind.Int32:
                    {
                        Type underlyingType2 = Enum.GetUnderlyingType(a.GetObject().GetType());
                        if (underlyingType2 == typeof(long) || underlyingType2 == typeof(ulong))
                        {
                            long x = Convert.ToInt64(a.GetObject());
                            long value8 = ((Int32Value)b).GetValue();
                            Int64Value obj = new Int64Value();
                            obj.SetValue(x & value8);
                            result = obj;
                        }
                        else
                        {
                            int x2 = Convert.ToInt32(a.GetObject());
                            int value9 = ((Int32Value)b).GetValue();
                            Int32Value obj2 = new Int32Value();
                            obj2.SetValue(x2 & value9);
                            result = obj2;
                        }
                        break;
                    }
                    case ValueKind.Int64:
                    {
                        long x3 = Convert.ToInt64(a.GetObject());
                        long value10 = ((Int64Value)b).GetValue();
                        Int64Value obj = new Int64Value();
                        obj.SetValue(x3 & value10);
                        result = obj;
                        break;
                    }
                    case ValueKind.Enum:
                    {
                        Type underlyingType3 = Enum.GetUnderlyingType(a.GetObject().GetType());
                        Type underlyingType4 = Enum.GetUnderlyingType(b.GetObject().GetType());
                        // If either enum is 64-bit, both are read as long so no bits of the wider
                        // one are lost.
                        if (underlyingType3 == typeof(long) || underlyingType3 == typeof(ulong) || underlyingType4 == typeof(long) || underlyingType4 == typeof(ulong))
                        {
                            long x4 = Convert.ToInt64(a.GetObject());
                            long y4 = Convert.ToInt64(b.GetObject());
                            Int64Value obj = new Int64Value();
                            obj.SetValue(x4 & y4);
                            result = obj;
                        }
                        else
                        {
                            int x5 = Convert.ToInt32(a.GetObject());
                            int y5 = Convert.ToInt32(b.GetObject());
                            Int32Value obj2 = new Int32Value();
                            obj2.SetValue(x5 & y5);
                            result = obj2;
                        }
                        break;
                    }
                    default:
                        throw new InvalidOperationException();
                }
                return result;
        }
        throw new InvalidOperationException();
    }


    /// <summary>
    /// Pops in reverse of the push order: the value first, then the index, then the array.
    /// </summary>
    private void StoreByteElement(StackValue a)
    {
        object value = this.PopValue().GetObject();
        long arrIndex = this.PopIndex();
        Array array = (Array)this.PopValue().GetObject();
        Type elementType = array.GetType().GetElementType();
        if (elementType == typeof(sbyte))
        {
            // The value is converted to the array's exact element type before the cast, since the
            // cast out of an object needs an exact match.
            StackValue converted = ValueConverter.ToStackValue(value, typeof(sbyte));
            ((sbyte[])array)[arrIndex] = (sbyte)converted.GetObject();
        }
        else
        {
            if (elementType == typeof(byte))
            {
                StackValue converted = ValueConverter.ToStackValue(value, typeof(byte));
                ((byte[])array)[arrIndex] = (byte)converted.GetObject();
            }
            else
            {
                if (elementType == typeof(bool))
                {
                    StackValue converted = ValueConverter.ToStackValue(value, typeof(bool));
                    ((bool[])array)[arrIndex] = (bool)converted.GetObject();
                }
                else
                {
                    // Any other element type goes to StoreArrayElement with sbyte as the requested
                    // type.
                    this.StoreArrayElement(typeof(sbyte), value, arrIndex, array);
                }
            }
        }
    }



    private void OpContinue(StackValue a)
    {
        this.abc();
    }


    /// <summary>
    /// Wraps the operand's index in a new Builder value and pushes that, not the operand itself.
    /// </summary>
    private void OpPushIndex(StackValue a)
    {
        Builder value = new Builder();
        value.SetIndex(((IndexValue)a).GetValue());
        this.PushValue(value);
    }

    /// <summary>
    /// Pushes the operand object itself, so the pushed entry is the same instance the instruction
    /// holds.
    /// </summary>
    private void OpPushOperand(StackValue a)
    {
        this.PushValue(a);
    }


    /// <summary>
    /// Converts the top of the stack to a 32-bit unsigned value and pushes it back as an Int32Value
    /// holding the same bits. When signed is true the conversion is checked: -1 throws
    /// OverflowException. When false it truncates: -1 becomes 0xFFFFFFFF, stored as the int -1.
    /// </summary>
    private void ConvertToUInt32(bool signed)
    {
        StackValue objVar = this.PopValue();
        ValueKind dataType = objVar.GetKind();
        uint value;
        switch (dataType)
        {
            case ValueKind.Small:
                if (signed)
                {
                    value = checked((uint)((SmallValue)objVar).GetValue());
                }
                else
                {
                    value = (uint)((SmallValue)objVar).GetValue();
                }
                break;
            case ValueKind.Int32:
                if (signed)
                {
                    value = checked((uint)((Int32Value)objVar).GetValue());
                }
                else
                {
                    value = (uint)((Int32Value)objVar).GetValue();
                }
                break;
            case ValueKind.Int64:
                if (signed)
                {
                    value = checked((uint)((Int64Value)objVar).GetValue());
                }
                else
                {
                    value = (uint)((Int64Value)objVar).GetValue();
                }
                break;
            case ValueKind.Enum:
                if (signed)
                {
                    // Enums go through ToUInt64, which throws OverflowException for a negative
                    // enum value in both branches.
                    value = checked((uint)Convert.ToUInt64(((ObjectValue)objVar).GetValue()));
                }
                else
                {
                    value = (uint)Convert.ToUInt64(((ObjectValue)objVar).GetValue());
                }
                break;
            default:
                throw new InvalidOperationException();
        }
        Int32Value intVar = new Int32Value();
        intVar.SetValue(unchecked((int)value));
        this.PushValue(intVar);
    }


    /// <summary>
    /// Assigns into the existing slot object instead of replacing it, so anything holding that slot
    /// sees the new value.
    /// </summary>
    private void OpStoreLocal(StackValue a)
    {
        StackValue objVar = this.handlers[(int)((IndexValue)a).GetValue()];
        StackValue obj = this.PopValue();
        objVar.Assign(obj);
    }


    /// <summary>
    /// Same as OpStoreLocal, but always targets slot 2 and ignores the operand.
    /// </summary>
    private void OpStoreLocal2(StackValue a)
    {
        StackValue objVar = this.handlers[2];
        StackValue obj = this.PopValue();
        objVar.Assign(obj);
    }


    private void OpCall(StackValue a)
    {
        this.vk(false);
    }

    /// <summary>
    /// Reads one byte and throws InvalidDataException unless it is zero; the reader advances even
    /// when it throws.
    /// </summary>
    private void ExpectZeroByte(BinaryReader br)
    {
        if (br.ReadByte() != 0)
        {
            throw new InvalidDataException();
        }
    }


    /// <summary>
    /// Every conversion here is checked: the source is reinterpreted as unsigned and must fit 0 to
    /// 255. For example Int32 255 pushes 255, while -1 or 256 throws OverflowException.
    /// </summary>
    private void ConvertToByteChecked(StackValue a)
    {
        StackValue objVar = this.PopValue();
        ValueKind dataType = objVar.GetKind();
        byte value;
        switch (dataType)
        {
            case ValueKind.Small:
                value = checked((byte)((SmallValue)objVar).GetValue());
                break;
            case ValueKind.Int32:
                value = checked((byte)(uint)((Int32Value)objVar).GetValue());
                break;
            case ValueKind.Int64:
                value = checked((byte)(ulong)((Int64Value)objVar).GetValue());
                break;
            case ValueKind.Enum:
                value = checked((byte)Convert.ToUInt64(((ObjectValue)objVar).GetValue()));
                break;
            default:
                throw new InvalidOperationException();
        }
        Int32Value intVar = new Int32Value();
        intVar.SetValue(value);
        this.PushValue(intVar);
    }



    private void OpLeave(StackValue a)
    {
        this.abo(false);
    }


    /// <summary>
    /// Throws for any instruction mapped to this handler; the message comes from the string table.
    /// </summary>
    private void OpNotSupported(StackValue a)
    {
        throw new NotSupportedException(StringTable.hq(-1488992247));
    }


    /// <summary>
    /// The operand picks a local slot by index, and what that slot's member returns is pushed.
    /// </summary>
    private void OpLoadLocalReference(StackValue a)
    {
        FieldIndexValue operand = (FieldIndexValue)a;
        this.PushValue(this.handlers[(int)operand.GetValue()].__n1af9d4c52c1f73286b6710bf());
    }

    /// <summary>
    /// Constructors cannot be run through MethodBase.Invoke without an instance, so they go through
    /// Activator.CreateInstance, which also reaches non-public constructors. Everything else is
    /// invoked by reflection on obj.
    /// </summary>
    private object InvokeMethod(MethodBase m, object obj, object[] arguments)
    {
        if (m.IsConstructor)
        {
            return Activator.CreateInstance(m.DeclaringType, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, arguments, null);
        }
        return m.Invoke(obj, arguments);
    }


    private void OpConvertToNativeInt(StackValue a)
    {
        this.ya(typeof(IntPtr));
    }

    /// <summary>
    /// Builds a DynamicMethod that unpacks the object[] argument, calls m directly and returns the
    /// boxed result. Ref and out arguments are passed by address to locals and copied back into the
    /// array afterwards. The method is attached to this type's module with visibility checks
    /// skipped, so non-public members can be called.
    /// </summary>
    private ILInterpreter.MethodInvoker CreateInvoker(MethodBase m, bool callVirtual)
    {
        Type[] types = new Type[2];
        types[0] = typeof(object);
        types[1] = typeof(object[]);
        DynamicMethod dynamicMethod = new DynamicMethod(string.Empty, typeof(object), types, typeof(ILInterpreter).Module, true);
        ILGenerator il = dynamicMethod.GetILGenerator();
        ParameterInfo[] parameters = m.GetParameters();
        Type[] parameterTypes = new Type[parameters.Length];
        // For by-ref parameters the element type is used, so each local holds the value itself and
        // its address can be passed later.
        for (int index = 0; index < parameterTypes.Length; index++)
        {
            if (parameters[index].ParameterType.IsByRef)
            {
                parameterTypes[index] = parameters[index].ParameterType.GetElementType();
            }
            else
            {
                parameterTypes[index] = parameters[index].ParameterType;
            }
        }
        LocalBuilder[] locals = new LocalBuilder[parameterTypes.Length];
        for (int index = 0; index < parameterTypes.Length; index++)
        {
            // Each parameter gets its own local; the true argument declares it pinned.
            locals[index] = il.DeclareLocal(parameterTypes[index], true);
        }
        // For each parameter: load args[index], pass it through yu with the parameter type, and
        // store it in its local.
        for (int index = 0; index < parameterTypes.Length; index++)
        {
            il.Emit(OpCodes.Ldarg_1);
            aau(il, index);
            il.Emit(OpCodes.Ldelem_Ref);
            yu(il, parameterTypes[index]);
            il.Emit(OpCodes.Stloc, locals[index]);
        }
        // Instance methods need the target first; for a struct, Unbox yields a pointer into the
        // boxed object, so changes the method makes land in the caller's box.
        if (!m.IsStatic && !m.IsConstructor)
        {
            il.Emit(OpCodes.Ldarg_0);
            if (m.DeclaringType.IsValueType)
            {
                il.Emit(OpCodes.Unbox, m.DeclaringType);
            }
        }
        for (int index = 0; index < parameterTypes.Length; index++)
        {
            if (parameters[index].ParameterType.IsByRef)
            {
                // By-ref parameters receive the local's address, so the callee writes into the
                // local that is copied back below.
                il.Emit(OpCodes.Ldloca_S, locals[index]);
            }
            else
            {
                il.Emit(OpCodes.Ldloc, locals[index]);
            }
        }
        if (m.IsConstructor)
        {
            // Newobj creates the instance itself, so no target was loaded for constructors.
            il.Emit(OpCodes.Newobj, (ConstructorInfo)m);
            ILInterpreter.EmitBoxIfNeeded(il, m.DeclaringType);
        }
        else
        {
            MethodInfo methodInfo = (MethodInfo)m;
            if (m.IsStatic)
            {
                il.EmitCall(OpCodes.Call, methodInfo, null);
            }
            else
            {
                // callVirtual picks virtual dispatch; with plain Call the exact method m runs even
                // if a subclass overrides it.
                il.EmitCall(callVirtual ? OpCodes.Callvirt : OpCodes.Call, methodInfo, null);
            }
            if (methodInfo.ReturnType == typeof(void))
            {
                // Void methods still have to return an object, so null is returned.
                il.Emit(OpCodes.Ldnull);
            }
            else
            {
                ILInterpreter.EmitBoxIfNeeded(il, methodInfo.ReturnType);
            }
        }
        // After the call, each by-ref local is boxed if needed and stored back into args[index],
        // so callers see updated ref and out values in their array.
        for (int index = 0; index < parameterTypes.Length; index++)
        {
            if (parameters[index].ParameterType.IsByRef)
            {
                il.Emit(OpCodes.Ldarg_1);
                aau(il, index);
                il.Emit(OpCodes.Ldloc, locals[index]);
                if (locals[index].LocalType.IsValueType || TypeHelper.jj(locals[index].LocalType).IsGenericParameter)
                {
                    il.Emit(OpCodes.Box, locals[index].LocalType);
                }
                il.Emit(OpCodes.Stelem_Ref);
            }
        }
        il.Emit(OpCodes.Ret);
        return (ILInterpreter.MethodInvoker)dynamicMethod.CreateDelegate(typeof(ILInterpreter.MethodInvoker));
    }

    /// <summary>
    /// Resumes at the most recent continuation. With none left and ub set, it stores the result of
    /// tx.kd().gt() in ts and raises tn.
    /// </summary>
    private void ResumeContinuation()
    {
        if (this.continuations.Count == 0)
        {
            if (this.ub)
            {
                this.ts = this.tx.kd().gt();
                ILInterpreter.RaiseException(this.tn);
            }
        }
        else
        {
            ILInterpreter.Continuation continuation = this.continuations.Pop();
            // A non-null saved value is pushed as a ReturnValue before the jump; otherwise
            // valueStack.ol() is called instead.
            if (continuation.GetValue() != null)
            {
                ReturnValue value = new ReturnValue();
                value.__n47b8747406ea84b24e4bd05d(continuation.GetValue());
                this.PushValue(value);
            }
            else
            {
                this.valueStack.ol();
            }
            this.SetPendingOffset(continuation.GetOffset());
        }
    }

    /// <summary>
    /// Value types and generic parameters must be boxed to be returned or stored as object;
    /// reference types are already object-compatible.
    /// </summary>
    private static void EmitBoxIfNeeded(ILGenerator il, Type aType)
    {
        if (aType.IsValueType || TypeHelper.jj(aType).IsGenericParameter)
        {
            il.Emit(OpCodes.Box, aType);
        }
    }


    private void OpUInt32(StackValue a)
    {
        this.wt(typeof(uint));
    }

    /// <summary>
    /// Pushes the constant 7 as an Int32Value, ignoring the operand.
    /// </summary>
    private void OpPushSeven(StackValue a)
    {
        Int32Value value = new Int32Value();
        value.SetValue(7);
        this.PushValue(value);
    }

    /// <summary>
    /// Pops the right operand first, so ValuesEqual receives them in their original push order.
    /// </summary>
    private void OpBranchIfMatch(StackValue a)
    {
        StackValue objVar = this.PopValue();
        StackValue objVar2 = this.PopValue();
        if (this.ValuesEqual(objVar2, objVar))
        {
            // The operand carries the branch target; when the values differ nothing happens and
            // execution goes on to the next instruction.
            uint value = ((ReferenceValue)a).GetValue();
            this.SetPendingOffset(value);
        }
    }


    /// <summary>
    /// The as-cast makes exception null when e is not an Exception; adq receives that result and wk
    /// receives the original object.
    /// </summary>
    private static void RaiseException(object e)
    {
        Exception exception = e as Exception;
        adq(exception);
        wk(e);
    }

    public bool IsSuspended()
    {
        return this.suspended;
    }


    private void OpSByte(StackValue a)
    {
        this.aar(typeof(sbyte));
    }



    private void OpByte(StackValue a)
    {
        this.wt(typeof(byte));
    }



    private void OpNop(StackValue a)
    {
    }



    /// <summary>
    /// Null passes through unchanged. A non-null value whose runtime type is the target type or
    /// assignable to it is pushed back as is; anything else throws InvalidCastException.
    /// </summary>
    private void OpCastClass(StackValue a)
    {
        Type type = this.ResolveType(((Int32Value)a).GetValue());
        StackValue objVar = this.PopValue();
        if (objVar.GetObject() == null)
        {
            this.PushValue(objVar);
        }
        else
        {
            Type type2 = objVar.GetObject().GetType();
            bool flag = type2 != type && !type.IsAssignableFrom(type2);
            if (!flag)
            {
                this.PushValue(objVar);
            }
            else
            {
                throw new InvalidCastException();
            }
        }
    }



    /// <summary>
    /// Right shift of Int32 or Int64 by an Int32 count; unsigned selects a logical shift. Enum
    /// operands are first turned into Int32 or Int64 values and the call recurses. Example: -8
    /// &gt;&gt; 1 gives -4 signed but 0x7FFFFFFC unsigned. C# masks the count, so an int shifted by
    /// 33 shifts by 1.
    /// </summary>
    private StackValue ShiftRight(StackValue a, StackValue b, bool unsigned)
    {
        StackValue result;
        switch (a.GetKind())
        {
            case ValueKind.Int32:
                switch (b.GetKind())
                {
                    case ValueKind.Int32:
                        if (!unsigned)
                        {
                            int value = ((Int32Value)a).GetValue();
                            int value2 = ((Int32Value)b).GetValue();
                            Int32Value obj = new Int32Value();
                            obj.SetValue(value >> value2);
                            result = obj;
                        }
                        else
                        {
                            // The int is reinterpreted as uint so zeros are shifted in, then cast
                            // back to keep the same bits.
                            uint v = (uint)((Int32Value)a).GetValue();
                            int value3 = ((Int32Value)b).GetValue();
                            Int32Value obj = new Int32Value();
                            obj.SetValue((int)(v >> value3));
                            result = obj;
                        }
                        break;
                    case ValueKind.Enum:
                    {
                        Int32Value obj = new Int32Value();
                        // An enum shift count is converted to an int and the shift repeats with
                        // that value.
                        obj.SetValue(Convert.ToInt32(b.GetObject()));
                        result = this.ShiftRight(a, obj, unsigned);
                        break;
                    }
                    // A count of any other kind, including Int64, throws
                    // InvalidOperationException.
                    default:
                        throw new InvalidOperationException();
                }
                return result;
            case ValueKind.Int64:
                switch (b.GetKind())
                {
                    case ValueKind.Int32:
                        if (!unsigned)
                        {
                            long x = ((Int64Value)a).GetValue();
                            int value2 = ((Int32Value)b).GetValue();
                            Int64Value obj = new Int64Value();
                            obj.SetValue(x >> value2);
                            result = obj;
                        }
                        else
                        {
                            ulong x2 = (ulong)((Int64Value)a).GetValue();
                            int value4 = ((Int32Value)b).GetValue();
                            Int64Value obj = new Int64Value();
                            obj.SetValue((long)(x2 >> value4));
                            result = obj;
                        }
                        break;
                    case ValueKind.Enum:
                    {
                        Int32Value obj = new Int32Value();
                        obj.SetValue(Convert.ToInt32(b.GetObject()));
                        result = this.ShiftRight(a, obj, unsigned);
                        break;
                    }
                    default:
                        throw new InvalidOperationException();
                }
                return result;
            case ValueKind.Enum:
            {
                // An enum to be shifted becomes Int64Value when its underlying type is 64-bit and
                // Int32Value otherwise, so the result width follows the enum.
                Type underlyingType = Enum.GetUnderlyingType(a.GetObject().GetType());
                if (underlyingType == typeof(long) || underlyingType == typeof(ulong))
                {
                    Int64Value obj = new Int64Value();
                    obj.SetValue(Convert.ToInt64(a.GetObject()));
                    result = this.ShiftRight(obj, b, unsigned);
                }
                else
                {
                    Int32Value obj2 = new Int32Value();
                    obj2.SetValue(Convert.ToInt32(a.GetObject()));
                    result = this.ShiftRight(obj2, b, unsigned);
                }
                return result;
            }
        }
        throw new InvalidOperationException();
    }
    private void OpConvertToUInt32(StackValue a)
    {
        this.ConvertToUInt32(false);
    }


    /// <summary>
    /// Pairs the resolved field with its owning instance instead of taking a real address. A
    /// reference on the stack is first dereferenced through LoadValue so the instance is the
    /// referenced object.
    /// </summary>
    private void OpLoadFieldAddress(StackValue a)
    {
        int token = ((Int32Value)a).GetValue();
        FieldInfo field = this.ResolveField(token);
        StackValue objVar = this.PopValue();
        object instance;
        if (objVar.IsReference())
        {
            instance = this.LoadValue(objVar).GetObject();
        }
        else
        {
            instance = objVar.GetObject();
        }
        FieldAccess obj = new FieldAccess();
        obj.SetField(field);
        obj.SetInstance(instance);
        this.PushValue(obj);
    }


    private void OpDouble(StackValue a)
    {
        this.aar(typeof(double));
    }

    /// <summary>
    /// Converts the top of the stack to Int32 and pushes it. Int32 is passed through either way;
    /// Small and Int64 are range-checked when signed is true and truncated otherwise. For example
    /// Int64 3000000000 throws when checked but becomes -1294967296 when truncated.
    /// </summary>
    private void ConvertToInt32(bool signed)
    {
        StackValue objVar = this.PopValue();
        ValueKind dataType = objVar.GetKind();
        int value;
        switch (dataType)
        {
            case ValueKind.Small:
                if (signed)
                {
                    value = checked((int)((SmallValue)objVar).GetValue());
                }
                else
                {
                    value = (int)((SmallValue)objVar).GetValue();
                }
                break;
            case ValueKind.Int32:
                if (signed)
                {
                    value = ((Int32Value)objVar).GetValue();
                }
                else
                {
                    value = ((Int32Value)objVar).GetValue();
                }
                break;
            case ValueKind.Int64:
                if (signed)
                {
                    value = checked((int)((Int64Value)objVar).GetValue());
                }
                else
                {
                    value = (int)((Int64Value)objVar).GetValue();
                }
                break;
            case ValueKind.Enum:
                if (signed)
                {
                    // Enums are read through ToInt64, so a negative-valued enum reaches the range
                    // check; a ulong enum above long.MaxValue is out of range anyway and throws.
                    value = checked((int)Convert.ToInt64(((ObjectValue)objVar).GetValue()));
                }
                else
                {
                    // A ulong enum is read through ToUInt64, any other through ToInt64, and the
                    // value is truncated to 32 bits.
                    object enumValue = ((ObjectValue)objVar).GetValue();
                    value = Convert.GetTypeCode(enumValue) == TypeCode.UInt64 ? (int)Convert.ToUInt64(enumValue) : (int)Convert.ToInt64(enumValue);
                }
                break;
            default:
                throw new InvalidOperationException();
        }
        Int32Value intVar = new Int32Value();
        intVar.SetValue(value);
        this.PushValue(intVar);
    }

    /// <summary>
    /// Reads exactly one Int32 from the stream into a new header.
    /// </summary>
    private ModuleHeader ReadModuleHeader(BinaryReader br)
    {
        ModuleHeader header = new ModuleHeader();
        header.__n0a8082226d3e33caf2f7b7bb(br.ReadInt32());
        return header;
    }

    /// <summary>
    /// Handles calls on Nullable&lt;T&gt; without invoking them, with the nullable boxed as obj
    /// (null when it has no value). It returns true with the result in opt, or false when the call
    /// must run normally. Only the member names taken from the string table are recognised.
    /// </summary>
    private bool TryHandleNullable(MethodBase mb, object obj, ref object opt)
    {
        if (mb.DeclaringType == null || !mb.DeclaringType.IsGenericType || mb.DeclaringType.GetGenericTypeDefinition() != typeof(Nullable<>))
        {
            return false;
        }
        if (string.Equals(mb.Name, StringTable.hq(-1488990209), StringComparison.Ordinal))
        {
            // The comparison result is boxed into opt as a bool.
            opt = obj != null;
        }
        else if (string.Equals(mb.Name, StringTable.hq(-1488990232), StringComparison.Ordinal))
        {
            if (obj == null)
            {
                bool? missing = null;
                // Reading Value of a null bool? throws InvalidOperationException, so this branch
                // throws whenever obj is null.
                return missing.Value;
            }
            opt = obj;
        }
        else if (mb.Name.Equals(StringTable.hq(-1488990440), StringComparison.Ordinal))
        {
            if (obj == null)
            {
                // A null nullable gives the default of its underlying type, such as 0 for int?.
                opt = Activator.CreateInstance(Nullable.GetUnderlyingType(mb.DeclaringType));
            }
            else
            {
                opt = obj;
            }
        }
        else if (obj == null)
        {
            // Any other member on a null nullable gives null; on a non-null one it is left to the
            // normal call path.
            opt = null;
        }
        else
        {
            return false;
        }
        return true;
    }



    private void OpCallWithArguments(StackValue a)
    {
        Int32Value obj = (Int32Value)a;
        MethodBase methodBase = this.ResolveMethod(obj.GetValue());
        // Each value held in uj is pushed before the call, in enumeration order.
        foreach (StackValue value in this.uj)
        {
            this.PushValue(value);
        }
        this.InvokeMethod(methodBase, false);
    }



    /// <summary>
    /// The layout is an Int16 count, then 28 bytes per record: two Int32 values and five UInt32
    /// values, in the order read. A negative count makes the array allocation throw
    /// OverflowException.
    /// </summary>
    private static MethodRecord[] ReadMethodRecords(BinaryReader br)
    {
        int num = br.ReadInt16();
        MethodRecord[] array = new MethodRecord[num];
        for (int num2 = 0; num2 < num; num2++)
        {
            MethodRecord record = new MethodRecord();
            record.lx((RecordKind)br.ReadInt32());
            record.__na7caf06bc28dcf8e5a0726bc(br.ReadInt32());
            record.lz(br.ReadUInt32());
            record.mb(br.ReadUInt32());
            record.md(br.ReadUInt32());
            record.mf(br.ReadUInt32());
            record.mh(br.ReadUInt32());
            array[num2] = record;
        }
        return array;
    }


    /// <summary>
    /// The selector is reinterpreted as uint, so a negative value is out of range and control falls
    /// through. For an Int64, only the low 32 bits count: 0x100000001 selects target 1.
    /// </summary>
    private void OpSwitch(StackValue a)
    {
        StackValue objVar = this.PopValue();
        ValueKind dataType = objVar.GetKind();
        uint index;
        switch (dataType)
        {
            case ValueKind.Int32:
                index = (uint)((Int32Value)objVar).GetValue();
                break;
            case ValueKind.Int64:
                index = (uint)((Int64Value)objVar).GetValue();
                break;
            case ValueKind.Enum:
                index = (uint)Convert.ToInt64(objVar.GetObject());
                break;
            default:
                throw new InvalidOperationException();
        }
        Int32Value[] targets = (Int32Value[])((ArrayValue)a).rl();
        // Comparing as long avoids the overflow the int cast below would hit for indexes above
        // int.MaxValue; out-of-range selectors set no offset.
        bool flag = unchecked((long)index) >= (long)targets.Length;
        if (!flag)
        {
            uint value = (uint)targets[checked((int)index)].GetValue();
            this.SetPendingOffset(value);
        }
    }


    /// <summary>
    /// Removes and returns the top entry; every handler here that pops does so through this method.
    /// </summary>
    private StackValue PopValue()
    {
        return this.valueStack.Pop();
    }
}
