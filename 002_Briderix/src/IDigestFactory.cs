/// <summary>
/// Routes four kinds of request through one pattern. Each method calls Guard.ko first, casts the
/// argument to its factory interface and asks that factory for a callable built with this
/// dispatcher. It then invokes that callable on the same argument recast as a holder, with a
/// Context added in EvaluateWith. The two concrete subclasses differ only in the IsTrivial value
/// they report.
/// </summary>
internal abstract class Dispatcher {
    internal abstract bool IsTrivial { get; }
    internal T0 Evaluate<T0>(Operation<T0> a) {
        Guard.ko();
        return (a as IHandlerFactory<T0>).CreateHandler(this).Invoke((ITargetHolder) a);
    }

    internal T0 EvaluateWith<T0>(Query<T0> a, Context b) {
        Guard.ko();
        return (a as IResolverFactory<T0>).CreateResolver(this).Invoke(a as IValueHolder<CipherData>, b);
    }

    internal T0 Compute<T0>(Request<T0> a) {
        Guard.ko();
        return (a as ISelectorFactory<T0>).CreateSelector(this).Invoke(a as IValueHolder<CipherData>);
    }

    internal T0 ComputeDeferred<T0>(Command<T0> a) {
        Guard.ko();
        return (a as IFilterFactory<T0>).CreateFilter(this).Invoke(a as IValueHolder<CipherData>);
    }

    protected Dispatcher() { }
}

internal class AlwaysTrueDispatcher : Dispatcher {
    internal override bool IsTrivial => true;

    public AlwaysTrueDispatcher() : base() { }

}

internal class AlwaysFalseDispatcher : Dispatcher {
    internal override bool IsTrivial => false;

    public AlwaysFalseDispatcher() : base() { }

}
