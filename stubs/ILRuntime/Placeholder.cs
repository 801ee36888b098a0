namespace ILRuntime { }
