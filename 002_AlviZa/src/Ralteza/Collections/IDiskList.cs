/*
 * Extends IList with disposal and a GetNext method returning a bool and an item through an out
 * parameter.
 */
using System;
using System.Collections.Generic;

namespace AlviZa.Ralteza.Collections
{
    public interface IDiskList<T> : IList<T>, IDisposable
    {
        bool GetNext(out T item);
    }
}
