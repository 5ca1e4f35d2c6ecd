using System;

// Трассировка: строки передаются подключенному обработчику,
// mode задает уровень подробности (0 - нет, 1 - ошибки, 2, 3 - отладка)
public class CMessenger
{
   public byte mode;

   public event DWriteLineHandler WriteLineHandler;

   public void WriteLine( String str )
   {
      if( WriteLineHandler != null )
         WriteLineHandler( str );
   }
}
