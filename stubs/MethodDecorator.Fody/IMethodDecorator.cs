// Stand-in for MethodDecorator.Fody's interface package: the interface only. No weaver runs, so [Log]-style attributes are plain markers.
using System.Reflection;

namespace MethodDecorator.Fody.Interfaces;

public interface IMethodDecorator
{
    void Init(object instance, MethodBase method, object[] args);
    void OnEntry();
    void OnExit();
    void OnException(Exception exception);
}
