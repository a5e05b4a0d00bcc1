/*
 * Declares internal contracts only, with no behavior of their own. Stream codecs and decoders open
 * a Stream as an IStreamChannel or IStreamSegment. Factory interfaces build codecs, decoders,
 * handlers, resolvers, selectors, filters and slices for a given value. The node interfaces add
 * object-identifier, indexing and flag operations over an IValueHolder of CipherData. Byte data
 * comes out through IByteSegment.
 */
using System;
using System.IO;

/// <summary>
/// Declared with out T, so a codec of a derived node type can be passed wherever a codec of its
/// base type is expected.
/// </summary>
internal interface IStreamCodec<out T>
{
	T Current { get; }

	int Offset { get; }

	int Seek(int offset);

	IStreamChannel Decode(Stream stream, CodecOptions options);

	IStreamSegment Open(Stream stream);
}

internal interface IStreamSegment
{
	int Size { get; }

	int Read(int count);

	int Skip(int count);

	Stream Source { get; }
}

internal interface IStreamDecoder<out T>
{
	T Current { get; }

	int Advance(int count);

	IStreamChannel Decode(Stream stream);
}

internal interface IStreamChannel
{
	int Read(int count);

	int Write(int count);

	Stream Source { get; }
}

internal interface ITargetHolder
{
	/// <summary>
	/// IEncodable extends this interface, so any encodable value can be handed to a handler from
	/// IHandlerFactory, whose Func takes an ITargetHolder.
	/// </summary>
	CipherData Target { get; }
}

internal interface IStreamProducer<out T>
{
	Stream Source { get; }

	T Next();
}

internal interface IValueSource<out T>
{
	T Current { get; }

	int Count { get; }

	IStreamProducer<IByteSegment> Open();
}

internal interface IByteSegment
{
	int Length { get; }

	byte[] ToArray();

	int CopyTo(byte[] buffer, int offset);
}

/// <summary>
/// The values 0 through 4 are given explicitly, so casting a stage to int or comparing stages by
/// number follows declaration order.
/// </summary>
internal enum Stage
{
	Initial = 0,
	Header = 1,
	Body = 2,
	Trailer = 3,
	Final = 4,
}

internal interface IEncodable : ITargetHolder
{
	byte[] Encode();
}

internal interface IHandlerFactory<T>
{
	Func<ITargetHolder, T> CreateHandler(Dispatcher dispatcher);
}

/// <summary>
/// Covariant in T, so a holder of a CipherData subclass also counts as IValueHolder of CipherData.
/// That is the form the resolver, selector and filter functions take, and the form
/// IGenericCodecFactory and ISliceFactory require.
/// </summary>
internal interface IValueHolder<out T> where T : CipherData
{
	T Value { get; }
}

internal interface IResolverFactory<T>
{
	Func<IValueHolder<CipherData>, Context, T> CreateResolver(Dispatcher dispatcher);
}

internal interface IEncodableSource<out T> where T : IEncodable
{
	T Resolve();
}

internal interface IObjectIdentifierBase<out TNode, out TData> : IValueHolder<TData>
	where TNode : IValueHolder<TData>
	where TData : CipherData
{
	byte[] ToBytes();

	TNode Extend(byte[] data);

	TNode Extend(Context context);
}

internal interface IIndexedNode<out TNode, out TData> : IValueHolder<TData>
	where TData : CipherData
{
	int Index { get; }

	TNode At(int index);
}

internal interface ICompositeNode<out TNode, out TData> : IIndexedNode<TNode, TData>, IObjectIdentifierBase<TNode, TData>, IValueHolder<TData>
	where TNode : IValueHolder<TData>
	where TData : CipherData
{
	/// <summary>
	/// This overload takes both a Context and an index, joining the Extend of IObjectIdentifierBase
	/// with the position of IIndexedNode.
	/// </summary>
	TNode Extend(Context context, int index);
}

internal interface IFlaggedNode<out TNode, out TData> : IObjectIdentifierBase<TNode, TData>, IValueHolder<TData>
	where TNode : IValueHolder<TData>
	where TData : CipherData
{
	bool Flag { get; }

	TNode WithFlag(bool flag);
}

internal interface ICodecFactory<T>
{
	IStreamCodec<T> CreateCodec(T value);
}

internal interface IReaderFactory<T>
{
	IStreamDecoder<T> CreateReader(T value);
}

internal interface IWriterFactory<T>
{
	IStreamCodec<T> CreateWriter(T value);
}

internal interface IDecoderFactory<T>
{
	IStreamDecoder<T> CreateDecoder(T value);
}

internal interface IGenericCodecFactory
{
	IStreamCodec<T> CreateForward<T>(T value) where T : IValueHolder<CipherData>;

	IStreamCodec<T> CreateBackward<T>(T value) where T : IValueHolder<CipherData>;

	IStreamDecoder<T> CreateReaderFor<T>(T value) where T : IValueHolder<CipherData>;

	IStreamDecoder<T> CreateReaderBackward<T>(T value) where T : IValueHolder<CipherData>;
}

internal interface IStageResolver<T>
{
	T Resolve(Stage stage);
}

internal interface ISelectorFactory<T>
{
	Func<IValueHolder<CipherData>, T> CreateSelector(Dispatcher dispatcher);
}

internal interface IWrapper<T>
{
	IValueSource<T> Wrap(T value);
}

internal interface IMatcher<T>
{
	bool Matches(T value);
}

/// <summary>
/// Adds only an IEncodable Context, so any contextual reader can be used wherever an IStreamDecoder
/// is expected.
/// </summary>
internal interface IContextualReader<out T> : IStreamDecoder<T>
{
	IEncodable Context { get; }
}

internal interface IAcceptor<T>
{
	bool Accepts(T value);
}

internal interface IFilterFactory<T>
{
	Func<IValueHolder<CipherData>, T> CreateFilter(Dispatcher dispatcher);
}

internal interface IValueCodec
{
	int MinLength { get; }

	int MaxLength { get; }

	int Compare(byte[] first, byte[] second, bool strict);

	void Validate(byte[] value);

	ValueEncoder CreateEncoder(CipherData data);

	ValueEncoder CreateDecoder(CipherData data);
}

internal interface ISliceSource<out T>
{
	T Current { get; }

	IByteSegment Slice(byte[] buffer, int offset, int count);
}

internal interface ISliceWrapperFactory<T>
{
	ISliceSource<T> Wrap(T value);
}

internal interface ISliceFactory
{
	ISliceSource<T> CreateSliceFor<T>(T value) where T : IValueHolder<CipherData>;
}
