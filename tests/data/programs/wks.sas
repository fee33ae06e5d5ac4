Note=&NOTE
Program=&_PROGRAM
