namespace LiquidCompiler {
    public struct Target {
        // Any native delegate: the compiler's FunctionDelegate, or the runtime's own (it casts back).
        public System.Delegate  FunctionDelegate { get; set; }
        public int              Address          { get; set; }

        // --- Methods ---

        // loaded with a delegate
        public Target(System.Delegate stub) {
            FunctionDelegate = stub;
            // -1 marks no address. Only a null delegate decides the kind, so default(Target)
            // counts as an address at 0.
            Address          = -1;
        }

        // called on address
        public Target(int address) {
            FunctionDelegate = null;
            Address          = address;
        }

        public Target(Target other) {
            FunctionDelegate = other.FunctionDelegate;
            Address          = other.Address;
        }

        public bool IsStub() {
            return FunctionDelegate != null;
        }

        public bool IsAddress() {
            return FunctionDelegate == null;
        }
    } // end Target
} // end namespace
