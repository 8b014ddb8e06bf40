/*
 * Declares event contracts: subscribers expose handlers that receive sets of updated driver
 * variable keys or graph data types, and publishers raise an event carrying a ControlAction.
 */
using PldConfigurator.Shared.Models;
using PldConfigurator.Shared.Enums;
using System;
using System.Collections.Generic;

namespace PldConfigurator.Core.Abstract
{
  public interface IControlUpdatedEventSubscriber
  {
    EventHandler<TEventArgs<HashSet<DriverVariableKey>>> ControlsUpdatedEventHandler { get; }
  }

  public interface IGraphsUpdatedEventSubscriber
  {
    EventHandler<TEventArgs<HashSet<PLDGraphDataType>>> GraphsUpdatedEventHandler { get; }
  }

  public interface IControlActionEventPublisher
  {
    event EventHandler<TEventArgs<ControlAction>> ControlActionDone;
  }
}
