// Stand-in for the game: ZRoutedRpc.
public class ZRoutedRpc
{
}
