// Stand-in for Unity.Collections: the allocator that a network buffer is made with.
namespace Unity.Collections;

public enum Allocator { Temp }
