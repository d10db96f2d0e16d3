// Stand-in for ReactiveUI.Fody (not served here; its IL weaver can't be had): the attribute alone,
// so a marked property stays a plain auto-property.
using System;

namespace ReactiveUI.Fody.Helpers
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ReactiveAttribute : Attribute { }
}
