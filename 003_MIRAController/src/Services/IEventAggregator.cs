/*
 * Event hub contract: events are published by type and observed per type. A separate cached pair,
 * GetCachedEvent and PublishCached, mirrors the plain pair, and the hub is disposable.
 */
using NLog;
using System;
using System.Runtime.CompilerServices;
using System.Windows;

namespace MIRAController.Services
{
    /// <summary>Entry point for Event Aggregation.</summary>
    public interface IEventAggregator : IDisposable
    {
        
        IObservable<TEvent> GetEvent<TEvent>();
        
        void Publish<TEvent>(TEvent sampleEvent);
        
        void UnsubscribeAll<TEvent>();

        IObservable<TEvent> GetCachedEvent<TEvent>();
        void PublishCached<TEvent>(TEvent sampleEvent);
    }

}
