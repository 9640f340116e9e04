/*
 * Recent track file names with a list size, plus pop and remove by file name.
 */
using System.Collections.Generic;

public interface ITracksHistory
{
    int RecentListSize { get; }
    
    void Pop(string fileName);
    void Remove(string fileName);
    List<string> RecentTracks { get; }
}
