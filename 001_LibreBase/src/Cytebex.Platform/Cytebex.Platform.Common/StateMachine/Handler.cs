/*
 * Declares a callback type that takes a Context and returns nothing.
 */
namespace Cytebex.Platform.Common.StateMachine;

public delegate void Handler(Context context);
