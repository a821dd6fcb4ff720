/*
 * Declares enums for exercise modes and cell states, both defaulting to None.
 */
namespace MelnoVel.App.ViewModels;

public enum ExerciseMode { None, Assessment, Program, Free, Review, Exam }
public enum CellState { None, Reference, ReferenceCall, ReferenceRaise, User, Correct, Missing, Extra }
