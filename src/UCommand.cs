/*
 * Wraps an execute action and a can-execute predicate as a WPF ICommand; CanExecuteChanged
 * forwards to CommandManager.RequerySuggested, so WPF asks CanExecute again each time it requeries
 * commands.
 */
using System;
using System.Windows.Input;

namespace Melralia.SmartiU.Client.Update
{
	/// <summary>
	/// A command made from an execute action and a can-execute predicate.
	/// </summary>
	class UCommand : ICommand
	{
		Action<object> _execute;
		Predicate<object> _canExecute;

		public UCommand(Action<object> execute, Predicate<object> canExecute)
		{
			_execute = execute;
			_canExecute = canExecute;
		}

		public event EventHandler CanExecuteChanged
		{
			add { CommandManager.RequerySuggested += value; }
			remove { CommandManager.RequerySuggested -= value; }
		}

		public bool CanExecute(object parameter)
		{
			// The predicate is called directly with the parameter, so the constructor needs a
			// non-null one.
			return _canExecute(parameter);
		}

		public void Execute(object parameter)
		{
			_execute(parameter);
		}
	}
}
