using System;
using System.Collections.Generic;

namespace Norvalin.AMQP
{
    /// <summary>
    /// One rule of a state: any of the inputs moves the machine to targetState.
    /// </summary>
    internal class Rules
    {
        internal string[] inputs;
        internal string targetState;
    }

    /// <summary>
    /// Named states, each with rules, a behaviour run on entry and one run on a matched input
    /// before the move. An input that no rule of the current state names changes nothing.
    /// </summary>
    internal class StateMachine
    {
        private class State
        {
            internal string name;
            internal List<Rules> rules;
            internal StateBehavior onEnter;
            internal StateBehavior onInput;
        }

        private Dictionary<string, State> _states = new Dictionary<string, State>();
        private State _current;
        private object _context;

        internal StateMachine(object context)
        {
            _context = context;
        }

        internal void AddState(string name, List<Rules> rules, StateBehavior onEnter, StateBehavior onInput)
        {
            State state = new State();
            state.name = name;
            state.rules = rules;
            state.onEnter = onEnter;
            state.onInput = onInput;
            _states[name] = state;
        }

        internal void EnterState(string name, string input, object args)
        {
            lock (this)
            {
                _current = _states[name];
                _current.onEnter(_context, input, args, name);
            }
        }

        /// <summary>
        /// Runs the current state's input behaviour, moves to the rule's target and runs its entry
        /// behaviour, also when the target is the same state. False when no rule takes the input.
        /// </summary>
        internal bool FeedInput(string input, object args)
        {
            lock (this)
            {
                if (_current == null)
                {
                    return false;
                }
                foreach (Rules rule in _current.rules)
                {
                    if (Array.IndexOf(rule.inputs, input) >= 0)
                    {
                        _current.onInput(_context, input, args, _current.name);
                        _current = _states[rule.targetState];
                        _current.onEnter(_context, input, args, _current.name);
                        return true;
                    }
                }
                return false;
            }
        }
    }
}
