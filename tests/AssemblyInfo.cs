// Mono's Windows Forms is not safe with forms on several threads at once, and the test classes
// that open the window's forms would each run on their own thread: run the classes one by one.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
